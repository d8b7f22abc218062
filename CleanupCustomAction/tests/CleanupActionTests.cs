/*
 * Drives CleanupAction's Commit and Uninstall against a fresh temporary tree under Mono, checking
 * which ngen commands it runs and which per-user data it removes. The constructor builds the tree,
 * copies the ngen.exe found beside the test assembly under both bitness paths, points the user
 * folders into the tree and makes the tree the working directory; Dispose undoes this and deletes
 * the registry tree the tests create. Each test builds an action through Run, calls one entry
 * point, then compares NgenCalls, the lines in ngen.log at the tree's root, with the commands
 * expected in order. Parallel runs are off because the tests change the process's working
 * directory, environment and registry.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using CleanupCustomAction;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanupCustomAction.Tests
{
    /// <summary>
    /// Runs in a throwaway working directory that holds the ngen stand-in under the names that
    /// CleanupAction looks for under Mono (SpecialFolder.Windows is "" there): the executable file
    /// named with backslashes, which File.Exists finds and mono loads, and the same path in
    /// folders, which Mono's Process.Start checks after turning the backslashes round.
    /// </summary>
    public sealed class CleanupActionTests : IDisposable
    {
        /// <summary>
        /// Relative to the working directory, so both names resolve inside _root; each expected log
        /// line also begins with one of them.
        /// </summary>
        private const string Ngen32 = @"Microsoft.NET\Framework\v4.0.30319\ngen.exe";
        private const string Ngen64 = @"Microsoft.NET\Framework64\v4.0.30319\ngen.exe";
        private readonly string _originalDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own tree.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cleanup-" + Guid.NewGuid().ToString("N"));
        private readonly string _targetDir;

        public CleanupActionTests()
        {
            // The space in the folder name checks that a target path with a space still reaches
            // ngen whole.
            _targetDir = Path.Combine(_root, "install dir");
            Directory.CreateDirectory(_targetDir);
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ngen.exe");
            foreach (string ngen in new[] { Ngen32, Ngen64 })
            {
                File.Copy(stub, Path.Combine(_root, ngen));
                // Only the backslash-named copy is made executable.
                Process.Start("chmod", "+x \"" + Path.Combine(_root, ngen) + "\"").WaitForExit();
                Directory.CreateDirectory(Path.Combine(_root, Path.GetDirectoryName(ngen.Replace('\\', '/'))));
                File.Copy(stub, Path.Combine(_root, ngen.Replace('\\', '/')));
            }
            // Mono takes ApplicationData and LocalApplicationData from these variables, so the
            // folders that Uninstall deletes lie inside _root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "roaming"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "local"));
            Environment.CurrentDirectory = _root;
        }

        public void Dispose()
        {
            // Restored before _root is deleted, so the next test does not start in a removed
            // directory.
            Environment.CurrentDirectory = _originalDirectory;
            // Tests that made no key pass too, since a missing key doesn't throw here.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\NORSADEX", throwOnMissingSubKey: false);
            Directory.Delete(_root, recursive: true);
        }

        [Fact]
        public void Commit_RunsNgen32ThenNgen64_OnTheTrimmedTargetDir()
        {
            File.WriteAllText(Path.Combine(_targetDir, "Elsa.dll"), string.Empty);

            // The value has a leading space, quotes, a trailing slash and a trailing space; the
            // expected line shows all four removed: ` "…/install dir/" ` becomes `…/install dir`.
            Run("targetdir= \"" + _targetDir + "/\" ").Commit(new Hashtable());

            string args = " install " + _targetDir + "/Elsa.dll /queue:1";
            Assert.Equal(new[] { Ngen32 + args, Ngen64 + args }, NgenCalls());
        }

        [Fact]
        public void Commit_RunsNoNgen_WithoutElsaDllOrTargetDir()
        {
            Run("targetdir=" + _targetDir).Commit(new Hashtable());
            // No parameters at all, so no targetdir either.
            Run().Commit(new Hashtable());

            Assert.Empty(NgenCalls());
        }

        [Fact]
        public void Commit_SkipsTheBitnessWhoseNgenIsMissing()
        {
            File.WriteAllText(Path.Combine(_targetDir, "Elsa.dll"), string.Empty);
            // Only the backslash-named file goes; the folder copy stays, so the skip follows that
            // file's presence.
            File.Delete(Path.Combine(_root, Ngen64));

            Run("targetdir=" + _targetDir).Commit(new Hashtable());

            Assert.Equal(new[] { Ngen32 + " install " + _targetDir + "/Elsa.dll /queue:1" }, NgenCalls());
        }

        [Fact]
        public void Uninstall_RunsNgenForTheGoneFile_AndDeletesTheUserData()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\NORSADEX\Elsa"))
            {
                key.SetValue("Setting", "1");
            }

            string roaming = CreateElsaFolder(Environment.SpecialFolder.ApplicationData);
            string local = CreateElsaFolder(Environment.SpecialFolder.LocalApplicationData);

            // Elsa.dll was never created here, yet ngen uninstall is still expected for it.
            Run("targetdir=" + _targetDir).Uninstall(new Hashtable());

            string args = " uninstall " + _targetDir + "/Elsa.dll";
            Assert.Equal(new[] { Ngen32 + args, Ngen64 + args }, NgenCalls());
            // The parent key goes too, since Elsa was its only child.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\NORSADEX"));
            Assert.False(Directory.Exists(roaming));
            Assert.False(Directory.Exists(local));
        }

        [Fact]
        public void Uninstall_KeepsNorsadex_WhenSomethingElseIsUnderIt()
        {
            Registry.CurrentUser.CreateSubKey(@"Software\NORSADEX\Elsa").Dispose();
            Registry.CurrentUser.CreateSubKey(@"Software\NORSADEX\Other").Dispose();

            // Registry cleanup is expected even without a targetdir.
            Run().Uninstall(new Hashtable());

            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\NORSADEX\Elsa"));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\NORSADEX\Other"));
        }

        private static CleanupAction Run(params string[] parameters)
        {
            return new CleanupAction { Context = new InstallContext(null, parameters) };
        }

        private static string CreateElsaFolder(Environment.SpecialFolder folder)
        {
            string path = Path.Combine(Environment.GetFolderPath(folder), "Elsa");
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "data.txt"), "data");
            return path;
        }

        private string[] NgenCalls()
        {
            string log = Path.Combine(_root, "ngen.log");
            // No log means no ngen call was recorded.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }
    }
}
