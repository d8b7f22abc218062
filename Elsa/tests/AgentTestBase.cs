using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elsa.PasswordAgent.Tests
{
    /// <summary>
    /// Gives each test its own roaming and local app data folders (agent processes that it starts
    /// inherit them) and its own pipe name.
    /// </summary>
    public abstract class AgentTestBase : IDisposable
    {
        protected static readonly string ExecutablePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elsa.PasswordAgent.exe");
        protected readonly string Home = Path.Combine(Path.GetTempPath(), "elsa-" + Guid.NewGuid().ToString("N"));
        protected readonly string PipeName = "ElsaTest." + Guid.NewGuid().ToString("N");

        protected AgentTestBase()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "roaming"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        }

        protected string LocalAppData => Path.Combine(Home, "local");

        public virtual void Dispose()
        {
            try
            {
                Directory.Delete(Home, recursive: true);
            }
            catch (IOException)
            {
            }
        }

        protected static void Send(string pipeName, string text)
        {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                client.Connect(10000);
                byte[] content = Encoding.UTF8.GetBytes(text);
                client.Write(content, 0, content.Length);
            }
        }

        protected void SendShutdown()
        {
            Send(PipeName, "1\nShutdownForUpdate\n" + ExecutablePath + "\n");
        }

        protected static bool WaitUntil(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(seconds))
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }

        protected static string[] LogLines()
        {
            if (!File.Exists(PasswordAgentLog.LogFilePath))
            {
                return new string[0];
            }

            using (var stream = new FileStream(PasswordAgentLog.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd().Split('\n');
            }
        }

        /// <summary>
        /// Log lines written by other processes than this one, such as a started agent.
        /// </summary>
        protected static string[] OtherProcessLogLines(string text)
        {
            string own = "[" + Process.GetCurrentProcess().Id + "]";
            return LogLines().Where(line => line.Contains(text) && !line.Contains(own)).ToArray();
        }

        protected static Process StartAgentProcess(params string[] args)
        {
            return Process.Start(new ProcessStartInfo(ExecutablePath, string.Join(" ", args)) { UseShellExecute = false });
        }

        /// <summary>
        /// Runs the program's application context in this process, as Program does, for the jobs
        /// that a test must reach into: the prompt, and the installer mutex that Mono shows only
        /// inside its own process. Under Mono a second thread's message loop in one process missed
        /// its timer ticks and quit message (seen here), so these run on one thread, in turn.
        /// </summary>
        protected sealed class RunningAgent
        {
            private static readonly BlockingCollection<Action> s_uiWork = StartUiThread();
            private readonly ManualResetEventSlim _exited = new ManualResetEventSlim();

            public RunningAgent(params string[] args)
            {
                var constructed = new ManualResetEventSlim();
                s_uiWork.Add(() =>
                {
                    try
                    {
                        using (var context = new PasswordAgentApplicationContext(AgentOptions.Parse(args), ExecutablePath))
                        {
                            constructed.Set();
                            Application.Run(context);
                        }
                    }
                    finally
                    {
                        constructed.Set();
                        _exited.Set();
                    }
                });
                constructed.Wait();
            }

            public bool WaitForExit(int seconds = 15)
            {
                return _exited.Wait(TimeSpan.FromSeconds(seconds));
            }

            private static BlockingCollection<Action> StartUiThread()
            {
                var work = new BlockingCollection<Action>();
                var thread = new Thread(() =>
                {
                    foreach (Action action in work.GetConsumingEnumerable())
                    {
                        action();
                    }
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                return work;
            }
        }
    }
}
