/*
 * Runs in one of three modes chosen by the command line: `--check` prepares the client and writes
 * the result to a file, `--shortcut` installs a desktop link, and anything else opens the window.
 * Prepare extracts the embedded updater script, runs it under PowerShell and reads its output to
 * find the prepared release folder. Play takes that folder, sets the locale in the client's
 * Config.wtf and starts the client with environment variables naming the game folder, server and
 * config. CreateShortcut copies the running executable under Home and points a desktop link at the
 * copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Launcher
{
    internal const string Realm = "realm.example:3724";
    internal const string Website = "https://realm.example/";
    [STAThread]
    private static int Main(string[] args)
    {   if (args.Length == 3 && args[0] == "--check")
            try { File.WriteAllText(args[2], Prepare(Path.GetFullPath(args[1]), null), Encoding.UTF8); return 0; }
            catch (Exception exception) { File.WriteAllText(args[2], exception.ToString(), Encoding.UTF8); return 1; }
        // Any failure only shows up as exit code 1; no message is written.
        if (args.Length == 1 && args[0] == "--shortcut") { try { CreateShortcut(); return 0; } catch { return 1; } }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherWindow());
        return 0;
    }
    internal static Stream Resource(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream("BelleNia." + name); }
    /// <summary>
    /// Blank input is rejected before any disk check; both Wow.exe and a Data subfolder must exist.
    /// </summary>
    internal static bool IsGameFolder(string folder)
    {   return !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, "Wow.exe"))
            && Directory.Exists(Path.Combine(folder, "Data"));
    }
    internal static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleNia");
    internal static string Prepare(string cache, Action<string> onStatus)
    {   Directory.CreateDirectory(cache);
        // The GUID keeps concurrent runs apart, and FileMode.CreateNew throws rather than
        // overwrite an existing file.
        string script = Path.Combine(cache, "updater-" + Guid.NewGuid().ToString("N") + ".ps1");
        try
        {   using (Stream source = Resource("Updater"), target = new FileStream(script, FileMode.CreateNew)) source.CopyTo(target);
            string exe = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            ProcessStartInfo start = new ProcessStartInfo(exe, "-NoLogo -NoProfile -NonInteractive "
                + "-ExecutionPolicy Bypass -File " + Quote(script) + " -CacheDirectory " + Quote(cache)
                + " -PrepareOnly -LauncherProtocol");
            start.UseShellExecute = false; start.CreateNoWindow = true;
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            start.StandardOutputEncoding = start.StandardErrorEncoding = Encoding.UTF8;
            // Keeps the parent's PSModulePath out of the child's environment.
            start.EnvironmentVariables.Remove("PSModulePath");
            string release = null; StringBuilder errors = new StringBuilder();
            using (Process process = new Process { StartInfo = start })
            {   process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {   if (e.Data == null || !e.Data.StartsWith("WR:", StringComparison.Ordinal)) return;
                    if (e.Data.StartsWith("WR:ready:", StringComparison.Ordinal)) release = e.Data.Substring(9);
                    else if (onStatus != null) onStatus(e.Data.Substring(3));
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) errors.AppendLine(e.Data); };
                // The async reads must begin after Start, and the parameterless WaitForExit also
                // waits for redirected output to drain, so release and errors are complete here.
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit();
                if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(release))
                    throw new InvalidOperationException("Ошибка обновления клиента. " + errors.ToString().Trim());
            }
            if (!File.Exists(Path.Combine(release, "benilla.exe")) || !File.Exists(Path.Combine(release, "patch-W.MPQ")))
                throw new IOException("Обновление не подготовило файлы клиента.");
            return release;
        }
        finally { File.Delete(script); }
    }
    /// <summary>
    /// A trailing backslash would escape the closing quote, so "C:\c\" becomes "C:\c\.".
    /// </summary>
    private static string Quote(string path) { return "\"" + (path.EndsWith("\\", StringComparison.Ordinal) ? path + "." : path) + "\""; }
    internal static void Play(string release, string gameFolder)
    {
        string config = Path.Combine(release, "benilla-config"), wtf = Path.Combine(config, "WTF");
        Directory.CreateDirectory(wtf);
        string file = Path.Combine(wtf, "Config.wtf");
        string text = File.Exists(file) ? File.ReadAllText(file) : "";
        // Every `SET locale` line is rewritten, ignoring case and leading spaces. Otherwise the
        // setting is appended, with a CRLF added first if the text lacks a final newline.
        Regex line = new Regex(@"(?im)^[ \t]*SET[ \t]+locale[ \t]+[^\r\n]*");
        string updated = line.IsMatch(text)
            ? line.Replace(text, "SET locale \"ruRU\"")
            : text + (text.Length == 0 || text.EndsWith("\n") ? "" : "\r\n") + "SET locale \"ruRU\"\r\n";
        // The file is rewritten only when the text changes, and the new content is written fully
        // to a temp file before being swapped in.
        if (updated != text)
        {   string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {   File.WriteAllText(temp, updated, new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            }
            finally { File.Delete(temp); }
        }
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(release, "benilla.exe"));
        // Setting EnvironmentVariables requires UseShellExecute to be false.
        start.UseShellExecute = false;
        start.WorkingDirectory = release;
        start.EnvironmentVariables["WOW_INSTALL"] = gameFolder;
        start.EnvironmentVariables["WOW_HOST"] = Realm;
        start.EnvironmentVariables["BENILLA_HOME"] = config;
        start.EnvironmentVariables["BENILLA_EXTRA_MPQ"] = Path.Combine(release, "patch-W.MPQ");
        // The client is started without waiting; disposing only releases the process handle.
        using (Process process = Process.Start(start)) { }
    }
    internal static void CreateShortcut()
    {   string exe = Path.Combine(Home, "Launcher", "BelleNia.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        // Copying is skipped when already running from the target path, compared
        // case-insensitively.
        if (!string.Equals(Application.ExecutablePath, exe, StringComparison.OrdinalIgnoreCase))
        {
            string temp = exe + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.Copy(Application.ExecutablePath, temp);
                if (File.Exists(exe)) File.Replace(temp, exe, null); else File.Move(temp, exe);
            } finally { File.Delete(temp); }
        }
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Late-bound COM through WScript.Shell creates the .lnk file.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(Path.Combine(desktop, "BelleNia.lnk"));
        link.TargetPath = exe;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        // ",0" selects the first icon embedded in the executable.
        link.IconLocation = exe + ",0";
        link.Description = "BelleNia — игровой лаунчер";
        link.Save();
    }
}
