/*
 * Checks the agent's pieces one at a time inside this process, with no started agent. Covered are
 * the pipe's text format and how the bridge server filters it, the command-line round trip, which
 * shutdown requests count as aimed at this executable, and how the password store keys and trims
 * its entries. The remaining tests cover falling back when the store or an assembly can't be used.
 * Each test relies on the base's temporary folders and pipe name, and confirms what was reported
 * by reading the shared log file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Elsa.Authentication.Storage;
using Elsa.PasswordAgent.UI;
using Elsa.PasswordManager.Protocol;
using Elsa.Services.PasswordManager;
using Xunit;

namespace Elsa.PasswordAgent.Tests
{
    public sealed class AgentRuleTests : AgentTestBase
    {
        [Theory]
        [InlineData("1\nPasswordRequired\n/d/a.docx")]
        [InlineData("1\nPasswordRequired\n/d/a.docx\nmore\n")]
        [InlineData("2\nPasswordRequired\n/d/a.docx\n")]
        [InlineData("1\n0\n/d/a.docx\n")]
        [InlineData("1\npasswordrequired\n/d/a.docx\n")]
        public void Notification_AnythingButItsTextFormDoesNotParse(string text)
        {
            PasswordAgentNotification notification;
            // The well-formed text is parsed first, so each failure comes from that case's single
            // change.
            Assert.True(PasswordAgentNotification.TryParse("1\nPasswordRequired\n/d/a.docx\n", out notification));
            Assert.Equal("/d/a.docx", notification.Path);

            Assert.False(PasswordAgentNotification.TryParse(text, out notification));
        }

        [Fact]
        public void Options_HaveDefaults_AndGiveTheSameSwitchesBack()
        {
            Assert.Equal(
                "--pipe-name \"Elsa.PasswordAgent\" --product-name \"Elsa\"",
                AgentOptions.Parse(new string[0]).ToCommandLine());
            // --restart-after-update and its value "/m" are not given back. The other switches
            // come out in a fixed order with quoted values, whatever order they went in.
            Assert.Equal(
                "--pipe-name \"P\" --product-name \"Word Helper\" --candidate-prompt --dev-mode",
                AgentOptions.Parse(new[] { "--restart-after-update", "/m", "--pipe-name", "P", "--dev-mode", "--product-name", "Word Helper", "--candidate-prompt" }).ToCommandLine());
        }

        /// <summary>
        /// Null and blank paths are refused. "/opt/elsa/../ELSA/elsa.passwordagent.exe" resolves to
        /// "/opt/ELSA/elsa.passwordagent.exe", which matches the executable's path once case is
        /// ignored.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("  ", false)]
        [InlineData("/opt/elsa/../ELSA/elsa.passwordagent.exe", true)]
        public void ShutdownTarget_IsThisExecutableByFullPathIgnoringCase(string path, bool accepted)
        {
            var notification = new PasswordAgentNotification(PasswordAgentNotificationType.ShutdownForUpdate, path);

            Assert.Equal(accepted, PasswordAgentApplicationContext.IsNotificationTargetAccepted(notification, "/opt/elsa/Elsa.PasswordAgent.exe"));
        }

        [Fact]
        public void Store_KeysByFullPathIgnoringCase_KeepsTheNewest_AndDevModeApart()
        {
            // With room for two entries: A and B are saved. Then "/d/x/../a.DOCX" resolves to A's
            // key and replaces it with "a2" as the newest entry, so saving C drops B, the oldest.
            // The dev-mode store is kept apart, so its C does not overwrite "c".
            DpapiPasswordStore store = DpapiPasswordStore.CreateForCurrentUser("Elsa", false, 2);
            store.SavePassword("/d/A.docx", "a");
            store.SavePassword("/d/B.docx", "b");
            store.SavePassword("/d/x/../a.DOCX", "a2");
            store.SavePassword("/d/C.docx", "c");
            DpapiPasswordStore dev = DpapiPasswordStore.CreateForCurrentUser("Elsa", true, 2);
            dev.SavePassword("/d/C.docx", "dev");

            store = DpapiPasswordStore.CreateForCurrentUser("Elsa", false, 2);
            store.Load();
            Assert.Equal("a2", store.GetPassword("/d/a.docx"));
            Assert.Null(store.GetPassword("/d/B.docx"));
            Assert.Equal("c", store.GetPassword("/d/C.docx"));
        }

        [Fact]
        public void Service_GoesOnWithAnEmptyStoreThatCantBeRead_AndIgnoresAnEmptyPath()
        {
            DpapiPasswordStore store = DpapiPasswordStore.CreateForCurrentUser("Elsa", false, 200);
            store.SavePassword("/d/a.docx", "a");
            // The file is overwritten with unprotected text, so Start must fail to read it, log
            // that, and go on with an empty store.
            File.WriteAllText(store.FilePath, "not protected");
            var service = new PasswordAgentService(store, new PasswordPromptService(false, "Elsa"));

            service.Start();
            // The whitespace path is handled on a task, so a prompt opened by mistake fails the
            // five-second wait instead of blocking the test.
            Task handled = Task.Run(() => service.HandleNotification(
                new PasswordAgentNotification(PasswordAgentNotificationType.PasswordRequired, " ")));

            Assert.Null(store.GetPassword("/d/a.docx"));
            Assert.Contains(LogLines(), line => line.Contains("Password store could not be read"));
            Assert.True(handled.Wait(5000), "A prompt opened for an empty path.");
        }

        [Fact]
        public void Bridge_HandsOnAcceptedNotificationsOnly_UntilDisposed()
        {
            var handled = new BlockingCollection<PasswordAgentNotification>();
            // Actions run inline, and the filter refuses "/refused" while "garbage" does not
            // parse, so only "/accepted" may reach the handler.
            var server = new PasswordAgentBridgeServer(PipeName, action => action(), handled.Add, n => n.Path != "/refused");
            server.Start();

            Send(PipeName, "garbage");
            Send(PipeName, "1\nPasswordRequired\n/refused\n");
            Send(PipeName, "1\nPasswordRequired\n/accepted\n");

            PasswordAgentNotification notification;
            Assert.True(handled.TryTake(out notification, 5000));
            Assert.Equal("/accepted", notification.Path);
            Assert.Empty(handled);

            server.Dispose();
            // Once the server is disposed, nothing listens on the pipe and a client's connect
            // times out.
            Assert.Throws<TimeoutException>(() => new NamedPipeClientStream(".", PipeName, PipeDirection.Out).Connect(500));
        }

        [Fact]
        public void Watcher_RunsOnlyWithItsSwitch_AndRestartsNothingWhileDisabled()
        {
            AgentOptions options = AgentOptions.Parse(new string[0]);
            // Without "--restart-after-installer" the watcher does not run and returns false.
            Assert.False(PasswordAgentRestartWatcher.TryRunWatcher(new[] { "--dev-mode" }, ExecutablePath, options));

            PasswordAgentStartupSuppression.CreateDisabledMarker(ExecutablePath);

            // With the switch the watcher runs, but the disabled marker makes it log and restart
            // nothing.
            Assert.True(PasswordAgentRestartWatcher.TryRunWatcher(new[] { "--restart-after-installer" }, ExecutablePath, options));
            Assert.Contains(LogLines(), line => line.Contains("without a restart because startup was disabled."));
        }

        [Fact]
        public void AssemblyFallback_LoadsAMismatchedVersionFromTheBaseDirectory_ButNoResources()
        {
            // Mono's loader itself takes any file of the requested simple name from the base
            // directory, whatever its version, and raises AssemblyResolve only when there is none;
            // so the test calls the handler that Install subscribed, as the event would.
            string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elsa.Probe.resources.dll");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xunit.assert.dll"), resources, true);
            AssemblyLoadFallback.Install();
            // The subscribed handlers are read from AppDomain's non-public AssemblyResolve field,
            // and the one declared by AssemblyLoadFallback is picked out.
            var handlers = (ResolveEventHandler)typeof(AppDomain)
                .GetField("AssemblyResolve", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(AppDomain.CurrentDomain);
            ResolveEventHandler fallback = handlers.GetInvocationList().Cast<ResolveEventHandler>()
                .Single(handler => handler.Method.DeclaringType == typeof(AssemblyLoadFallback));

            try
            {
                // A request for version 99 returns the loaded xunit.assert assembly and logs one
                // WARN line naming the requested identity.
                Assert.Equal(typeof(Assert).Assembly, fallback(null, new ResolveEventArgs("xunit.assert, Version=99.0.0.0")));
                Assert.Single(LogLines(), line => line.Contains("WARN") && line.Contains("Requested=\"xunit.assert, Version=99.0.0.0\""));
                // A resources request with a culture gets null even though a matching file exists.
                Assert.Null(fallback(null, new ResolveEventArgs("Elsa.Probe.resources, Culture=fr")));
            }
            finally
            {
                File.Delete(resources);
            }
        }
    }
}
