// Stand-in for the app that the installer carries (Constants.BinaryName): the real app is not
// part of this repository. It only writes the arguments it was started with.
using System;

internal static class Program
{
  private static void Main(string[] args)
  {
    Console.WriteLine(string.Join(" ", args));
  }
}
