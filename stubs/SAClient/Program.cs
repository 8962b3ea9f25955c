// Stand-in for the game client (SAClient.exe), which can't be had here: it records how the
// launcher started it in the file named after -logFile and exits.
using System;
using System.Collections;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var at = Array.IndexOf(args, "-logFile");
        if (at < 0 || at + 1 >= args.Length) return 2;
        var lines = args.ToList();
        foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
            if (((string)variable.Key).StartsWith("SA_", StringComparison.Ordinal)) lines.Add(variable.Key + "=" + variable.Value);
        lines.Add("cwd=" + Environment.CurrentDirectory);
        File.WriteAllLines(args[at + 1], lines);
        return 0;
    }
}
