/*
 * Wraps Task.Run so an async delegate starts on a thread-pool thread instead of the caller's
 * context. The returned task completes only when the delegate's own task completes, because
 * Task.Run unwraps the inner task.
 */
using System;
using System.Threading.Tasks;

namespace Toolbox.Installer.Common
{
    public static class TaskHelper
    {
        public static Task<T> RunOnBackgroundThread<T>(Func<Task<T>> func)
        {
            return Task.Run(func);
        }

        public static Task RunOnBackgroundThread(Func<Task> func)
        {
            return Task.Run(func);
        }
    }
}
