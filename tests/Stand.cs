/*
 * Test helpers: the repository and the stand-in server's settings, private members of the window,
 * and a message pump that lets the window's async work finish on this thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Stand
{
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    internal static readonly Uri Base = new Uri("https://portal.example/base/12340/");
    /// <summary>
    /// The stand-in server reads this file at every request.
    /// </summary>
    internal static void Settings(string text)
    { File.WriteAllText(Path.Combine(Repo, "stubs/out/portal/settings"), text.Replace(' ', '\n') + "\n"); }
    internal static string Folder()
    {   string folder = Path.Combine(Path.GetTempPath(), "bellenia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
    /// <summary>
    /// The window's awaits go on through this context, on the test's own thread inside Pump, as
    /// they go on through the message loop in the program.
    /// </summary>
    sealed class Loop : SynchronizationContext
    {   internal readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();
        public override void Post(SendOrPostCallback callback, object state) { Queue.Enqueue(() => callback(state)); }
    }
    static Loop loop;
    internal static LauncherWindow Window()
    {   SynchronizationContext.SetSynchronizationContext(loop = new Loop());
        return new LauncherWindow();
    }
    internal static object Get(object target, string name)
    { return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target); }
    internal static object Call(object target, string name, params object[] args)
    { return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args); }
    /// <summary>
    /// Runs the window's messages until the condition holds, for at most a minute.
    /// </summary>
    internal static void Pump(Func<bool> done)
    {   var clock = Stopwatch.StartNew();
        while (!done())
        {   Assert.True(clock.Elapsed < TimeSpan.FromMinutes(1), "Timed out.");
            Action next;
            while (loop != null && loop.Queue.TryDequeue(out next)) next();
            Application.DoEvents(); Thread.Sleep(10);
        }
    }
    internal static void Pump(Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
    /// <summary>
    /// Runs the launcher from this folder as the user does, returning its exit code.
    /// </summary>
    internal static int Launcher(string arguments, string home = null)
    {   var start = new ProcessStartInfo("mono", "BelleNia.exe " + arguments) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        if (home != null) start.EnvironmentVariables["XDG_DATA_HOME"] = home;
        using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }
}
