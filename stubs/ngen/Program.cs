// Stand-in for the .NET Framework's ngen.exe, which is not on this machine. It compiles nothing:
// it prints the name it was started under and its arguments on one line, and appends that line to
// ngen.log in the working directory, so the log tells which ngen ran, in which order.
using System;
using System.IO;

namespace NgenStub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
            string line = name + " " + string.Join(" ", args);
            Console.WriteLine(line);
            File.AppendAllText("ngen.log", line + Environment.NewLine);
        }
    }
}
