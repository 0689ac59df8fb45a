/*
 * Stand-in for the game client benilla.exe, which cannot be had here. It records how the launcher
 * started it (arguments, working folder and the four variables) in benilla-run.txt in its working
 * folder and on standard output, then exits.
 */
using System;
using System.IO;

internal static class Benilla
{
    private static void Main(string[] args)
    {   string record = "args=" + string.Join(" ", args) + "\ncwd=" + Environment.CurrentDirectory + "\n";
        foreach (string name in new[] { "WOW_INSTALL", "WOW_HOST", "BENILLA_HOME", "BENILLA_EXTRA_MPQ" })
            record += name + "=" + Environment.GetEnvironmentVariable(name) + "\n";
        File.WriteAllText("benilla-run.txt", record);
        Console.Write(record);
    }
}
