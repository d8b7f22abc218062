using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using CleanupCustomAction;

namespace CleanupActionExample
{
    /// <summary>
    /// Does the installer's part for CleanupAction and no more: commit|uninstall /targetdir=DIR.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "commit" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("usage: CleanupActionExample.exe commit|uninstall /targetdir=DIR");
                return 2;
            }

            // Mono's InstallContext keeps the leading '/' in a parameter's name, so it is taken
            // off here, as the .NET Framework's parser does.
            var action = new CleanupAction
            {
                Context = new InstallContext(null, args.Skip(1).Select(arg => arg.TrimStart('/', '-')).ToArray()),
            };

            if (args[0] == "commit")
            {
                action.Commit(new Hashtable());
            }
            else
            {
                action.Uninstall(new Hashtable());
            }

            return 0;
        }
    }
}
