/*
 * Entry point for both roles of the executable: it first tries to act as the restart watcher, then
 * declines to start while startup is suppressed, and otherwise runs the agent's message loop until
 * the application context ends.
 */
using System;
using System.Windows.Forms;
using Elsa.Services.PasswordManager;

namespace Elsa.PasswordAgent
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            AssemblyLoadFallback.Install();
            AgentOptions options = AgentOptions.Parse(args);
            string executablePath = Application.ExecutablePath;

            // Checked before anything else, since a watcher must never start an agent UI of its
            // own.
            if (PasswordAgentRestartWatcher.TryRunWatcher(args, executablePath, options))
            {
                return;
            }

            // Suppression covers both an explicit disable and an active update marker, as the two
            // messages show.
            if (PasswordAgentStartupSuppression.IsSuppressed(executablePath))
            {
                PasswordAgentLog.Info(PasswordAgentStartupSuppression.IsDisabled(executablePath)
                    ? "Password agent not starting because startup was disabled."
                    : "Password agent not starting while an add-in update owns the startup marker.");
                return;
            }

            using (var context = new PasswordAgentApplicationContext(options, executablePath))
            {
                Application.Run(context);
            }
        }
    }
}
