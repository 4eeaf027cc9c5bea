/*
 * Finds which processes have any of the given files open by asking the Windows Restart Manager. It
 * starts a session, registers the paths, queries the list of affected processes, and turns each
 * entry into a LockingProcess holding its app name and PID. Once a session has started, it is
 * ended in every case. A nonzero status from any native call gives null. A missing DLL or entry
 * point also gives null and logs a warning. The private structs match the native layouts so the
 * list can be marshalled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Toolbox.Installer.Common;

/// <summary>
/// Asks the Windows Restart Manager which processes hold files open.
/// </summary>
public static class RestartManager
{
  private const int ERROR_MORE_DATA = 234;

  public sealed class LockingProcess
  {
    public LockingProcess(string name, int processId)
    {
      Name = name;
      ProcessId = processId;
    }

    public string Name { get; }

    public int ProcessId { get; }

    public override string ToString() => $"'{Name}' (PID {ProcessId})";
  }

  /// <summary>
  /// Returns null when the Restart Manager cannot answer, also where rstrtmgr.dll is absent.
  /// </summary>
  public static IReadOnlyList<LockingProcess>? GetLockingProcesses(string[] paths)
  {
    try
    {
      // The session key is only filled in by the call; the handle in session is what the later
      // calls use.
      if (RmStartSession(out var session, 0, new StringBuilder(64)) != 0)
        return null;

      try
      {
        // Only files are registered: no application or service filters are passed.
        if (RmRegisterResources(session, (uint)paths.Length, paths, 0, null, 0, null) != 0)
          return null;

        uint count = 0;
        uint rebootReasons = 0;
        // The first call passes no array and a capacity of zero, so it only reports the needed
        // size in needed. If no process holds the files it succeeds at once, count stays 0 and the
        // list comes back empty.
        var result = RmGetList(session, out var needed, ref count, null, ref rebootReasons);
        var infos = new RM_PROCESS_INFO[needed];
        if (result == ERROR_MORE_DATA)
        {
          // count tells the second call how many slots infos has; on return it holds how many were
          // filled.
          count = needed;
          result = RmGetList(session, out needed, ref count, infos, ref rebootReasons);
        }

        if (result != 0)
          return null;

        var processes = new List<LockingProcess>();
        for (var i = 0; i < count; i++)
          processes.Add(new LockingProcess(infos[i].strAppName, infos[i].Process.dwProcessId));

        return processes;
      }
      finally
      {
        // Runs on the early null returns too, so the session is never left open.
        RmEndSession(session);
      }
    }
    catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
    {
      Log.Warning(e, "Restart Manager is not available");
      return null;
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct RM_UNIQUE_PROCESS
  {
    public int dwProcessId;
    public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct RM_PROCESS_INFO
  {
    public RM_UNIQUE_PROCESS Process;
    /// <summary>
    /// Fixed-size inline UTF-16 buffers, so the managed struct has the same size and offsets as the
    /// native one.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string strAppName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string strServiceShortName;
    public int ApplicationType;
    public uint AppStatus;
    public uint TSSessionId;
    [MarshalAs(UnmanagedType.Bool)]
    public bool bRestartable;
  }

  [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
  private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

  [DllImport("rstrtmgr.dll")]
  private static extern int RmEndSession(uint pSessionHandle);

  [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
  private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
    uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

  [DllImport("rstrtmgr.dll")]
  private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
    [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);
}
