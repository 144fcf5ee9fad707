using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    public abstract partial class InstallerBase
    {
        /// <summary>
        /// Runs <paramref name="tasks"/> in order on <paramref name="settings"/>, each through
        /// <see cref="ExecutePrivilegedMethod"/> (a task that fails for lack of access is run again
        /// under the identity the user then supplies), reporting progress after each task. Stops at the
        /// first task that fails and returns false with its exception.
        /// </summary>
        protected bool ExecuteTasks<TSettings>(TSettings settings, InstallTask<TSettings>[] tasks, out Exception exception)
        {
            exception = null;

            for (int i = 0; i < tasks.Length; i++)
            {
                InstallTask<TSettings> task = tasks[i];
                bool succeeded = false;
                Exception taskException = null;

                try
                {
                    ExecutePrivilegedMethod(delegate
                    {
                        succeeded = task(settings, out taskException);
                        if (!succeeded && taskException is UnauthorizedAccessException)
                            throw taskException;
                    });
                }
                catch (Exception e)
                {
                    succeeded = false;
                    taskException = e;
                }

                OnProgressChanged((i + 1) * 100 / tasks.Length);

                if (!succeeded)
                {
                    exception = taskException ?? new InvalidOperationException(
                        string.Format("The installation step {0} did not complete on {1}.", task.Method.Name, HostName));
                    return false;
                }
            }

            return true;
        }
    }
}
