/*
 * Adds, at most once, an AssemblyResolve handler that loads a failed assembly by its simple name
 * from the application base directory, whatever version was asked for. Each load that succeeds is
 * logged as a warning and each failure as an error. Satellite resource lookups are declined. A
 * per-thread flag makes the handler step aside when a load it starts raises another resolve event
 * on the same thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Elsa.PasswordAgent
{
    internal static class AssemblyLoadFallback
    {
        /// <summary>
        /// Holds 0 until the first Install call and 1 after it. The atomic swap lets only one of
        /// several racing callers attach the handler.
        /// </summary>
        private static int s_installed;
        /// <summary>
        /// Each thread has its own copy. It is true only while that thread is inside the handler.
        /// </summary>
        [ThreadStatic] private static bool t_resolving;

        public static void Install()
        {
            if (Interlocked.Exchange(ref s_installed, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // A nested resolve on this thread, such as one raised by LoadFrom or by logging, gets
            // null. The runtime's normal failure then applies and the handler does not recurse.
            if (t_resolving)
            {
                return null;
            }

            try
            {
                t_resolving = true;
                string simpleName = new AssemblyName(args.Name).Name;
                if (string.IsNullOrEmpty(simpleName))
                {
                    return null;
                }

                // Requests such as "Foo.resources" are never looked for as a DLL in the base
                // directory.
                if (simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string candidate = Path.Combine(baseDir, simpleName + ".dll");
                if (!File.Exists(candidate))
                {
                    return null;
                }

                var asm = Assembly.LoadFrom(candidate);
                PasswordAgentLog.Warn(
                    "AssemblyLoadFallback resolved a version-mismatched assembly from base directory. Requested=\"" +
                    args.Name + "\", Loaded=\"" + asm.FullName + "\", Path=\"" + candidate + "\"");
                return asm;
            }
            catch (Exception ex)
            {
                PasswordAgentLog.Error(
                    "AssemblyLoadFallback failed to resolve assembly. Requested=\"" + args.Name + "\"",
                    ex);
                return null;
            }
            finally
            {
                // Cleared on every exit path, including the early returns and the catch.
                t_resolving = false;
            }
        }
    }
}
