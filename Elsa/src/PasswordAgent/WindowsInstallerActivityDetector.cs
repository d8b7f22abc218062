using System;
using System.Threading;

namespace Elsa.PasswordAgent
{
    internal static class WindowsInstallerActivityDetector
    {
        /// <summary>
        /// The Windows Installer holds this mutex while it runs an install transaction.
        /// </summary>
        private const string InstallerMutexName = @"Global\_MSIExecute";

        public static bool IsInstallerRunning()
        {
            try
            {
                using (Mutex.OpenExisting(InstallerMutexName))
                {
                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // The mutex exists but this user may not open it, so an installer is running.
                return true;
            }
        }
    }
}
