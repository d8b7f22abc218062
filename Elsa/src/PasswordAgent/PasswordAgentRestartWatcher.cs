using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Elsa.Services.PasswordManager;

namespace Elsa.PasswordAgent
{
    /// <summary>
    /// Brings the agent back after it stopped for an add-in update or an installer. The agent
    /// exits, so the watcher is a separate, windowless process of the same executable, started
    /// with a watcher switch and the agent's options. It waits while the update marker is active
    /// or an installer runs, then starts the agent again unless startup was disabled.
    /// </summary>
    internal sealed class PasswordAgentRestartWatcher : IDisposable
    {
        internal const string RestartAfterUpdateSwitch = "--restart-after-update";
        internal const string RestartAfterInstallerSwitch = "--restart-after-installer";
        private static readonly TimeSpan s_checkInterval = TimeSpan.FromSeconds(1);
        private Process _watcherProcess;

        public bool TryStart(string updateMarkerPath, string executablePath, AgentOptions options)
        {
            return TryStartWatcher(
                RestartAfterUpdateSwitch + " \"" + updateMarkerPath + "\"",
                executablePath,
                options);
        }

        public bool TryStartForInstaller(string executablePath, AgentOptions options)
        {
            return TryStartWatcher(RestartAfterInstallerSwitch, executablePath, options);
        }

        /// <summary>
        /// Releases the process handle only; the watcher goes on running.
        /// </summary>
        public void Dispose()
        {
            _watcherProcess?.Dispose();
            _watcherProcess = null;
        }

        /// <summary>
        /// The watcher process's side: returns false when args hold no watcher switch.
        /// </summary>
        internal static bool TryRunWatcher(
            IList<string> args,
            string executablePath,
            AgentOptions options)
        {
            if (!args.Contains(RestartAfterUpdateSwitch) && !args.Contains(RestartAfterInstallerSwitch))
            {
                return false;
            }

            try
            {
                PasswordAgentLog.Info("Password agent restart watcher waiting. Arguments=" + string.Join(" ", args));
                while (PasswordAgentStartupSuppression.GetActiveUpdateMarkerPath(executablePath) != null ||
                    WindowsInstallerActivityDetector.IsInstallerRunning())
                {
                    Thread.Sleep(s_checkInterval);
                }

                if (PasswordAgentStartupSuppression.IsDisabled(executablePath))
                {
                    PasswordAgentLog.Info("Password agent restart watcher ending without a restart because startup was disabled.");
                    return true;
                }

                StartProcess(executablePath, options.ToCommandLine()).Dispose();
                PasswordAgentLog.Info("Password agent restart watcher restarted the agent.");
            }
            catch (Exception ex)
            {
                PasswordAgentLog.Error("Password agent restart watcher failed.", ex);
            }

            return true;
        }

        private bool TryStartWatcher(string watcherArguments, string executablePath, AgentOptions options)
        {
            // One watcher per agent.
            if (_watcherProcess != null)
            {
                return false;
            }

            try
            {
                _watcherProcess = StartProcess(executablePath, watcherArguments + " " + options.ToCommandLine());
                PasswordAgentLog.Info("Password agent restart watcher started. ProcessId=" + _watcherProcess.Id);
                return true;
            }
            catch (Exception ex)
            {
                PasswordAgentLog.Error("Password agent restart watcher failed to start.", ex);
                return false;
            }
        }

        private static Process StartProcess(string executablePath, string arguments)
        {
            return Process.Start(new ProcessStartInfo(executablePath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
    }
}
