/*
 * A Windows Forms application context hosts the password agent for the life of its message loop.
 * The constructor builds a DPAPI password store, a prompt service and the agent service, then
 * starts a bridge server on the configured pipe name and a one-second timer. Bridge notifications
 * are marshalled onto the UI thread through a hidden control. A shutdown-for-update request,
 * accepted only when its path resolves to this executable, ends the loop; every other notification
 * goes to the service. On each tick the loop ends when startup is disabled, an update marker is
 * active, or Windows Installer runs with no Word process in this session; in the last two cases a
 * restart watcher is started first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Elsa.Authentication.Storage;
using Elsa.PasswordAgent.UI;
using Elsa.PasswordManager.Protocol;
using Elsa.Services.PasswordManager;

namespace Elsa.PasswordAgent
{
    internal sealed class PasswordAgentApplicationContext : ApplicationContext
    {
        private readonly PasswordAgentBridgeServer _bridgeServer;
        private readonly string _executablePath;
        /// <summary>
        /// This hidden control belongs to the constructing thread. Calling BeginInvoke on it is how
        /// bridge callbacks reach that thread.
        /// </summary>
        private readonly Control _invoker;
        private readonly AgentOptions _options;
        private readonly PasswordAgentRestartWatcher _restartWatcher;
        private readonly PasswordAgentService _service;
        private readonly Timer _suppressionTimer;

        public PasswordAgentApplicationContext(AgentOptions options, string executablePath)
        {
            PasswordAgentLog.Info(
                "PasswordAgentApplicationContext initializing. PipeName=" + options.PipeName +
                ", CandidatePromptEnabled=" + options.CandidatePromptEnabled.ToString());
            _options = options;
            _executablePath = executablePath;
            _restartWatcher = new PasswordAgentRestartWatcher();
            _invoker = new Control();
            // Creating the handle now matters because BeginInvoke throws InvalidOperationException
            // on a control that has no handle yet.
            _invoker.CreateControl();

            var passwordStore = DpapiPasswordStore.CreateForCurrentUser(
                "Elsa",
                options.IsDevMode,
                200);
            var passwordPromptService = new PasswordPromptService(
                options.CandidatePromptEnabled,
                options.ProductName);
            _service = new PasswordAgentService(passwordStore, passwordPromptService);
            // The bridge is started only after this, so every notification it delivers reaches a
            // service that is already running.
            _service.Start();

            _bridgeServer = new PasswordAgentBridgeServer(
                options.PipeName,
                PostToUiThread,
                HandleNotification,
                notification => IsNotificationTargetAccepted(notification, _executablePath));

            // This is a Windows Forms timer, so ticks arrive through the message loop on the UI
            // thread. Ticks and posted notifications therefore never run at the same time.
            _suppressionTimer = new Timer();
            _suppressionTimer.Interval = 1000;
            _suppressionTimer.Tick += HandleSuppressionTimerTick;
            _bridgeServer.Start();
            _suppressionTimer.Start();
            PasswordAgentLog.Info("PasswordAgentApplicationContext initialized.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PasswordAgentLog.Info("PasswordAgentApplicationContext disposing.");
                // The timer is stopped and unhooked first, so no tick can run against the bridge
                // or service while they are being disposed below.
                _suppressionTimer.Stop();
                _suppressionTimer.Tick -= HandleSuppressionTimerTick;
                _suppressionTimer.Dispose();
                _bridgeServer.Dispose();
                _service.Dispose();
                _invoker.Dispose();
                _restartWatcher.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Queues the action without waiting for it. An exception the action throws is logged and
        /// does not escape into the message loop. The action is dropped without notice once the
        /// control is disposed, or when BeginInvoke throws InvalidOperationException.
        /// </summary>
        private void PostToUiThread(Action action)
        {
            if (_invoker.IsDisposed)
            {
                return;
            }

            try
            {
                _invoker.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        PasswordAgentLog.Error(
                            "Notification handling failed on the UI thread.",
                            ex);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void HandleNotification(PasswordAgentNotification notification)
        {
            // The suppression check runs first so that an active update marker can start the
            // restart watcher. The loop exits whatever that check returns.
            if (notification.Type == PasswordAgentNotificationType.ShutdownForUpdate)
            {
                PasswordAgentLog.Info("Password agent received shutdown request for add-in update.");
                TryHandleStartupSuppression();
                ExitThread();
                return;
            }

            _service.HandleNotification(notification);
        }

        /// <summary>
        /// A shutdown notification is accepted only when its trimmed Path is absolute and its full
        /// path equals this executable's full path, ignoring case; every other notification type
        /// passes. Example: " C:\Apps\Agent.exe " against "c:\apps\AGENT.EXE" is accepted, while
        /// "Agent.exe" is refused as not rooted. A null path, a blank path or a path that
        /// GetFullPath rejects also refuses the request.
        /// </summary>
        internal static bool IsNotificationTargetAccepted(
            PasswordAgentNotification notification,
            string executablePath)
        {
            if (notification.Type != PasswordAgentNotificationType.ShutdownForUpdate)
            {
                return true;
            }

            string notificationPath = notification.Path;
            if (notificationPath == null)
            {
                return false;
            }

            try
            {
                string trimmedPath = notificationPath.Trim();
                if (trimmedPath.Length == 0)
                {
                    return false;
                }

                // A relative path is refused rather than resolved against the current directory.
                if (!Path.IsPathRooted(trimmedPath))
                {
                    return false;
                }

                return string.Equals(
                    Path.GetFullPath(trimmedPath),
                    Path.GetFullPath(executablePath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs once a second. A disabled or update-marker stop comes first; the installer check
        /// runs only when neither applies.
        /// </summary>
        private void HandleSuppressionTimerTick(object sender, EventArgs e)
        {
            if (TryHandleStartupSuppression())
            {
                ExitThread();
                return;
            }

            if (WindowsInstallerActivityDetector.IsInstallerRunning() &&
                !IsWordRunningInCurrentSession())
            {
                // The timer is stopped before the watcher starts and the loop exits, so no later
                // tick repeats this step.
                _suppressionTimer.Stop();
                _restartWatcher.TryStartForInstaller(_executablePath, _options);
                PasswordAgentLog.Info(
                    "Password agent stopping while a Windows Installer transaction is running without Word.");
                ExitThread();
            }
        }

        /// <summary>
        /// Only WINWORD processes whose session id matches this process count, so Word run by
        /// another logged-on user is ignored. Any failure returns true, which treats Word as
        /// running and keeps the agent alive.
        /// </summary>
        internal static bool IsWordRunningInCurrentSession()
        {
            try
            {
                int sessionId;
                using (var current = Process.GetCurrentProcess())
                {
                    sessionId = current.SessionId;
                }

                Process[] words = Process.GetProcessesByName("WINWORD");
                try
                {
                    foreach (Process word in words)
                    {
                        if (word.SessionId == sessionId)
                        {
                            return true;
                        }
                    }

                    return false;
                }
                finally
                {
                    // Every Process object returned is disposed, including after the early true
                    // return.
                    foreach (Process word in words)
                    {
                        word.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns true when the agent should stop, and stops the timer in both such cases; the
        /// caller then ends the loop. A disabled marker only stops. An active update marker also
        /// starts the restart watcher with that marker's path.
        /// </summary>
        private bool TryHandleStartupSuppression()
        {
            if (PasswordAgentStartupSuppression.IsDisabled(_executablePath))
            {
                PasswordAgentLog.Info("Password agent stopping because startup was disabled.");
                _suppressionTimer.Stop();
                return true;
            }

            string updateMarkerPath = PasswordAgentStartupSuppression.GetActiveUpdateMarkerPath(
                _executablePath);
            if (updateMarkerPath == null)
            {
                return false;
            }

            _suppressionTimer.Stop();
            _restartWatcher.TryStart(
                updateMarkerPath,
                _executablePath,
                _options);
            PasswordAgentLog.Info(
                "Password agent stopping while an add-in update owns the startup marker.");
            return true;
        }
    }
}
