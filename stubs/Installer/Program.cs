// Stand-in for the Connect Agent update installer (not rebuilt here): it only records the
// arguments it was started with, one line per start, in the file that CONNECT_INSTALLER_RECORD
// names (default: Connect.Installer.args.txt in the temp folder), and prints them.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string line = DateTime.UtcNow.ToString("o") + " " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
        File.AppendAllText(Environment.GetEnvironmentVariable("CONNECT_INSTALLER_RECORD") ?? Path.Combine(Path.GetTempPath(), "Connect.Installer.args.txt"), line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
