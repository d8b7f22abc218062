/*
 * Tests the password agent end to end. Some tests start the agent executable as a child process
 * and drive it by writing "version\ntype\npath\n" messages to its named pipe. Others run the
 * application context in this process through RunningAgent, so that they can reach the prompt form
 * or the installer mutex. Every check waits on the shared log file rather than on timing.
 * Initialized counts only lines written by other processes, and SendShutdown asks the agent to
 * stop for an update of ExecutablePath. The markers each test places are keyed to ExecutablePath
 * under the base's fresh app-data folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Elsa.Authentication.Storage;
using Elsa.Services.PasswordManager;
using Xunit;

namespace Elsa.PasswordAgent.Tests
{
    public sealed class AgentJobTests : AgentTestBase
    {
        [Fact]
        public void Start_ServesThePipeUntilShutdown()
        {
            using (Process agent = StartAgentProcess("--pipe-name", PipeName, "--candidate-prompt"))
            {
                // Waiting for the child's initialized line shows the shutdown is handled by a
                // running agent, not by one still starting up.
                Assert.True(WaitUntil(() => Initialized() == 1));

                SendShutdown();

                Assert.True(agent.WaitForExit(15000));
            }
        }

        [Fact]
        public void Start_ExitsAtOnceWhileDisabledOrWhileAnUpdateHoldsTheMarker()
        {
            // With the disabled marker in place, the agent must exit before it ever initializes.
            PasswordAgentStartupSuppression.CreateDisabledMarker(ExecutablePath);
            using (Process agent = StartAgentProcess("--pipe-name", PipeName))
            {
                Assert.True(agent.WaitForExit(15000));
            }

            // The disabled marker is cleared first so that the second run meets only the update
            // marker, whose lease stays held until the agent has exited.
            PasswordAgentStartupSuppression.ClearDisabledMarker(ExecutablePath);
            using (PasswordAgentStartupSuppression.TryAcquireUpdateMarker(ExecutablePath))
            using (Process agent = StartAgentProcess("--pipe-name", PipeName))
            {
                Assert.True(agent.WaitForExit(15000));
            }

            // Each refusal is logged exactly once, and neither run reached initialization.
            Assert.Single(OtherProcessLogLines("not starting because startup was disabled."));
            Assert.Single(OtherProcessLogLines("not starting while an add-in update owns the startup marker."));
            Assert.Empty(OtherProcessLogLines("initialized."));
        }

        [Fact]
        public void PasswordRequired_PromptsAndStores_ThenOffersTheStoredCandidate()
        {
            string document = Path.Combine(Home, "Documents", "Report.docx");
            var agent = new RunningAgent("--pipe-name", PipeName, "--candidate-prompt");

            Send(PipeName, "1\nPasswordRequired\n" + document + "\n");
            // Clicking OK with an empty box leaves DialogResult at None, so the dialog stays open
            // and a second click after typing is needed.
            DialogResult confirmedEmpty = DialogResult.None;
            Answer(form =>
            {
                ((Button)form.AcceptButton).PerformClick();
                confirmedEmpty = form.DialogResult;
                Box(form).Text = "secret";
                ((Button)form.AcceptButton).PerformClick();
            });
            Assert.Equal(DialogResult.None, confirmedEmpty);
            // The save is only known through the log, so the store file is read after that line
            // appears.
            Assert.True(WaitUntil(() => LogLines().Any(line => line.Contains("Password saved"))));
            Assert.Equal("secret", StoredPassword(document));

            string candidate = null;
            // The upper-cased path still finds the stored password, because store keys ignore
            // case, and the candidate prompt fills the box with it.
            Send(PipeName, "1\nPasswordRequired\n" + document.ToUpperInvariant() + "\n");
            Answer(form =>
            {
                candidate = Box(form).Text;
                ((Button)form.CancelButton).PerformClick();
            });
            Assert.Equal("secret", candidate);

            string other = Path.Combine(Home, "Other.docx");
            Send(PipeName, "1\nPasswordRequired\n" + other + "\n");
            Answer(form =>
            {
                Box(form).Text = "not kept";
                ((Button)form.CancelButton).PerformClick();
            });
            // A count of two covers both cancelled prompts, the candidate one and the one for
            // Other.docx.
            Assert.True(WaitUntil(() => LogLines().Count(line => line.Contains("Password prompt was cancelled.")) == 2));
            Assert.Null(StoredPassword(other));

            SendShutdown();
            Assert.True(agent.WaitForExit());
        }

        [Fact]
        public void ShutdownForUpdate_StopsOnlyForThisExecutable_AndTheWatcherRestartsAfterTheUpdate()
        {
            using (Process agent = StartAgentProcess("--pipe-name", PipeName))
            {
                Assert.True(WaitUntil(() => Initialized() == 1));
                // Neither a different directory nor a bare file name is this executable's full
                // path, so the agent must still be running two seconds later.
                Send(PipeName, "1\nShutdownForUpdate\n/opt/other/Elsa.PasswordAgent.exe\n");
                Send(PipeName, "1\nShutdownForUpdate\nElsa.PasswordAgent.exe\n");
                Assert.False(agent.WaitForExit(2000));

                // The update takes the marker and then asks the agent to stop.
                PasswordAgentUpdateMarkerLease lease = PasswordAgentStartupSuppression.TryAcquireUpdateMarker(ExecutablePath);
                SendShutdown();
                Assert.True(agent.WaitForExit(15000));
                // After the shutdown a watcher process logs that it is waiting. 2.5 s later there
                // is still one initialization, because the held update marker blocks the restart.
                Assert.True(WaitUntil(() => OtherProcessLogLines("restart watcher waiting").Any()));
                Thread.Sleep(2500);
                Assert.Equal(1, Initialized());

                // Releasing the lease lets the watcher start a second agent. Two "disposing."
                // lines then mean both agent processes shut down.
                PasswordAgentStartupSuppression.ReleaseUpdateMarker(lease);
                Assert.True(WaitUntil(() => Initialized() == 2));
                SendShutdown();
                Assert.True(WaitUntil(() => OtherProcessLogLines("disposing.").Length == 2));
            }
        }

        [Fact]
        public void Disabled_StopsTheRunningAgentWithoutAWatcher()
        {
            using (Process agent = StartAgentProcess("--pipe-name", PipeName))
            {
                Assert.True(WaitUntil(() => Initialized() == 1));

                // The marker alone, with no pipe message, stops the running agent, and no watcher
                // is started afterwards.
                PasswordAgentStartupSuppression.CreateDisabledMarker(ExecutablePath);

                Assert.True(agent.WaitForExit(15000));
                Assert.Single(OtherProcessLogLines("stopping because startup was disabled."));
                Assert.Empty(OtherProcessLogLines("restart watcher started"));
            }
        }

        [Fact]
        public void Installer_StopsTheAgent_AndTheWatcherRestartsItWhenDone()
        {
            // A named mutex is seen only inside its own process under Mono: the watcher process
            // sees no installer, so it restarts the agent at once.
            using (new Mutex(false, @"Global\_MSIExecute"))
            {
                var agent = new RunningAgent("--pipe-name", PipeName);

                // While the installer mutex is held, the in-process agent stops by itself.
                Assert.True(agent.WaitForExit());
            }

            Assert.Contains(LogLines(), line => line.Contains("Windows Installer transaction is running without Word."));
            // This initialization comes from the watcher's restarted agent, because Initialized
            // ignores this process's own lines.
            Assert.True(WaitUntil(() => Initialized() == 1));
            SendShutdown();
            Assert.True(WaitUntil(() => OtherProcessLogLines("disposing.").Any()));
        }

        /// <summary>
        /// Waits for exactly one open form and runs the answer on the thread that owns it through
        /// Invoke, which returns only once the answer has finished.
        /// </summary>
        private static void Answer(Action<Form> answer)
        {
            Assert.True(WaitUntil(() => Application.OpenForms.Count == 1));
            Form form = Application.OpenForms[0];
            form.Invoke(new Action(() => answer(form)));
        }

        private static int Initialized()
        {
            return OtherProcessLogLines("PasswordAgentApplicationContext initialized.").Length;
        }

        private static TextBox Box(Form form)
        {
            return form.Controls.OfType<TextBox>().Single();
        }

        /// <summary>
        /// A fresh store loaded from disk sees what the agent wrote, not any copy held in memory.
        /// </summary>
        private static string StoredPassword(string document)
        {
            DpapiPasswordStore store = DpapiPasswordStore.CreateForCurrentUser("Elsa", false, 200);
            store.Load();
            return store.GetPassword(document);
        }
    }
}
