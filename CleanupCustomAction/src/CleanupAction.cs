/*
 * Precompiles the installed root assembly with ngen after an install commits, and on uninstall
 * removes its native images and then deletes per-user registry and folder data. Commit and
 * Uninstall call the base installer first. They then run ngen with both the 32-bit and 64-bit .NET
 * 4 tools that exist under the Windows directory, using the folder passed in the "targetdir"
 * context parameter. Uninstall then clears a registry subtree under the current user and Elsa
 * folders in roaming and local app data. Exceptions from the ngen and cleanup steps are caught and
 * discarded.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace CleanupCustomAction
{
    [RunInstaller(true)]
    public class CleanupAction : Installer
    {
        public override void Commit(IDictionary savedState)
        {
            // base.Commit sits outside the try, so its failures still propagate; only ngen errors
            // are swallowed.
            base.Commit(savedState);
            try
            {
                RunNgenForBothBitnesses(savedState, install: true);
            }
            catch (Exception)
            {
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // The outer catch covers the base uninstall and the cleanup, so none of them can
                // fail the uninstall.
                base.Uninstall(savedState);

                try
                {
                    RunNgenForBothBitnesses(savedState, install: false);
                }
                catch (Exception)
                {
                }

                // Runs even when the ngen step throws, because that step has its own catch just
                // above.
                CleanupElsaUserData();
            }
            catch (Exception)
            {
            }
        }

        private void RunNgenForBothBitnesses(IDictionary savedState, bool install)
        {
            // If Context or its parameters are null, the result is null and the method does
            // nothing.
            string targetFolder = Context?.Parameters?["targetdir"];

            if (string.IsNullOrEmpty(targetFolder))
            {
                return;
            }

            // Surrounding whitespace and quotes are stripped, so " \"C:\\App\" " becomes C:\App,
            // before the assembly name is joined to it.
            targetFolder = targetFolder.Trim().Trim('"');

            string installedAssemblyPath = Path.Combine(targetFolder, NgenRootAssemblyName);

            // The file must exist only for install; uninstall still passes the path so ngen can
            // drop images registered under it.
            if (install && !File.Exists(installedAssemblyPath))
            {
                return;
            }

            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string ngen64 = Path.Combine(windowsDir, @"Microsoft.NET\Framework64\v4.0.30319\ngen.exe");
            string ngen32 = Path.Combine(windowsDir, @"Microsoft.NET\Framework\v4.0.30319\ngen.exe");

            // The 32-bit tool runs first, then the 64-bit one; a tool that is not on disk, such as
            // Framework64 on 32-bit Windows, is skipped.
            foreach (string ngenPath in new string[] { ngen32, ngen64 })
            {
                if (!File.Exists(ngenPath))
                {
                    continue;
                }

                RunNgen(ngenPath, installedAssemblyPath, install);
            }
        }

        private void RunNgen(string ngenPath, string assemblyPath, bool install)
        {
            try
            {
                // /queue:1 hands compilation to the ngen service at priority 1 instead of
                // compiling while the installer waits.
                string args = install
                    ? $"install \"{assemblyPath}\" /queue:1"
                    : $"uninstall \"{assemblyPath}\"";

                var startInfo = new ProcessStartInfo(ngenPath, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return;
                    }

                    // Waits at most 60000 ms; on timeout the process is left running, and the exit
                    // code is never read.
                    if (!process.WaitForExit(NgenWaitTimeoutMs))
                    {
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CleanupElsaUserData()
        {
            CleanupRegistry();
            CleanupFiles();
        }

        private void CleanupRegistry()
        {
            try
            {
                using (RegistryKey norsadexKey = Registry.CurrentUser.OpenSubKey(@"Software\NORSADEX", writable: true))
                {
                    if (norsadexKey != null)
                    {
                        // A missing Elsa subkey is not treated as an error.
                        norsadexKey.DeleteSubKeyTree("Elsa", throwOnMissingSubKey: false);

                        // The shared NORSADEX key is removed only when deleting Elsa left it with
                        // no subkeys and no values, so other data under it survives.
                        if (norsadexKey.SubKeyCount == 0 && norsadexKey.ValueCount == 0)
                        {
                            Registry.CurrentUser.DeleteSubKey(@"Software\NORSADEX", throwOnMissingSubKey: false);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CleanupFiles()
        {
            try
            {
                string roamingPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Elsa");

                if (Directory.Exists(roamingPath))
                {
                    // A locked file makes this throw, which also skips the local folder below,
                    // since both share one try.
                    Directory.Delete(roamingPath, recursive: true);
                }

                string localPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Elsa");

                if (Directory.Exists(localPath))
                {
                    Directory.Delete(localPath, recursive: true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This file name is joined to targetdir to give the path ngen installs and uninstalls.
        /// </summary>
        private const string NgenRootAssemblyName = "Elsa.dll";
        private const int NgenWaitTimeoutMs = 60000;
    }
}
