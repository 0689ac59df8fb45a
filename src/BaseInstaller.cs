/*
 * Installs or repairs game base files in a folder while holding an exclusive lock file. Install
 * fetches a JSON manifest and checks it with Parse, then picks what to fetch: the whole manifest,
 * or only its Data/ruRU entries for a folder that already holds game files but no install markers.
 * It checks free space against the bytes still missing, and each file goes through Download and
 * ReadFile into a ".bellenia-part" file that resumes by HTTP range. Each file is checked by SHA-256
 * and swapped into place by ReplaceFile. The manifest bytes are stored as a marker at the end, so
 * a later run with an identical manifest and matching sizes returns at once; PlaceClient
 * separately copies two files in.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

internal sealed class BaseInstaller {
    /// <summary>
    /// Exists only while a full install is running; IsManaged counts it like a done marker, and
    /// Install skips its quick exit while it exists, so an interrupted install resumes instead of
    /// being taken as finished.
    /// </summary>
    private const string Pending = ".bellenia-installing";
    /// <summary>
    /// Ready holds the manifest bytes after a full install, RussianMarker after a repair of an
    /// existing game folder, so each mode keeps its own record.
    /// </summary>
    private const string Ready = ".bellenia-base.json";
    private const string RussianMarker = ".bellenia-ruRU.json";
    /// <summary>
    /// Install holds this file open unshared for its whole run, so a second Install on the same
    /// folder fails to open it; CanSelect and Install ignore it when deciding whether a folder is
    /// empty.
    /// </summary>
    private const string Lock = ".bellenia-base.lock";
    /// <summary>
    /// Allows only Wow.exe or an .MPQ under Data/ whose folder segments hold no dots, so
    /// "Data/ruRU/locale-ruRU.MPQ" matches while "Data/../x.MPQ", backslashes and rooted paths do
    /// not, which keeps Destination inside the folder.
    /// </summary>
    private static readonly Regex AssetName = new Regex(
        @"\A(?:Wow\.exe|Data/(?:[a-z0-9_-]+/)*[a-z0-9][a-z0-9._-]*\.MPQ)\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Only lowercase hex is accepted from the manifest; HasHash later compares it
    /// case-insensitively with the uppercase digest from Hash.
    /// </summary>
    private static readonly Regex Sha256 = new Regex(
        @"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The manifest and every file are resolved relative to this URI, so without a trailing slash
    /// its last segment is replaced.
    /// </summary>
    private readonly Uri origin;

    internal BaseInstaller(Uri origin) { this.origin = origin; }

    internal static bool IsManaged(string folder) {
        return !string.IsNullOrWhiteSpace(folder) &&
               (File.Exists(Path.Combine(folder, Ready)) ||
                File.Exists(Path.Combine(folder, Pending)));
    }

    /// <summary>
    /// A folder can be picked when it exists and either carries a marker, holds Wow.exe plus Data,
    /// or is empty apart from the lock file; enumeration errors make it unselectable.
    /// </summary>
    internal static bool CanSelect(string folder) {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
        if (IsManaged(folder) || HasGameFiles(folder)) return true;
        try {
            return !Directory.EnumerateFileSystemEntries(folder)
                .Any(path => Path.GetFileName(path) != Lock);
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }

    private static bool HasGameFiles(string folder) {
        return File.Exists(Path.Combine(folder, "Wow.exe")) &&
               Directory.Exists(Path.Combine(folder, "Data"));
    }

    /// <summary>
    /// Blocks the calling thread until done. When bytes is given it receives overall bytes done,
    /// total bytes and speed in bytes per second, and per-file percentage text is no longer sent to
    /// message.
    /// </summary>
    internal void Install(
        string folder,
        Action<string> message,
        CancellationToken cancellation,
        Action<long, long, double> bytes = null) {
        // The lock file is left in the folder afterwards; only the open handle, released on return
        // or throw, excludes other runs.
        using (var exclusive = File.Open(Path.Combine(folder, Lock), FileMode.OpenOrCreate,
                   FileAccess.ReadWrite, FileShare.None)) {
        // Repair needs no marker and existing game files; a folder with a marker always takes the
        // full path.
        bool repair = !IsManaged(folder) && HasGameFiles(folder);
        // A full install into an unmarked folder requires it to be empty apart from the lock file.
        if (!repair && !IsManaged(folder) &&
            Directory.EnumerateFileSystemEntries(folder)
            .Any(path => Path.GetFileName(path) != Lock))
            throw new IOException("Папка установки уже занята другими файлами.");
        var marker = Path.Combine(folder, repair ? RussianMarker : Ready);
        // Adds TLS 1.2 to the process-wide protocol set rather than replacing it.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // With redirects off, a 3xx reply fails EnsureSuccessStatusCode instead of being followed.
        using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
        using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(75) }) {
            message("Получаю список файлов полной игры…");
            byte[] json;
            using (var response = http.GetAsync(
                       new Uri(origin, "manifest.json"), cancellation).GetAwaiter().GetResult()) {
                response.EnsureSuccessStatusCode();
                json = response.Content.ReadAsByteArrayAsync()
                    .GetAwaiter().GetResult();
            }
            var manifest = Parse(json);
            Asset[] missing = repair
                ? manifest.Files.Where(file => file.Path.StartsWith("Data/ruRU/",
                    StringComparison.OrdinalIgnoreCase)).ToArray()
                : manifest.Files;
            // Both Russian archives must be among the files to fetch, in either mode.
            if (!missing.Any(file => file.Path.Equals(
                    "Data/ruRU/speech-ruRU.MPQ", StringComparison.OrdinalIgnoreCase)) ||
                !missing.Any(file => file.Path.Equals(
                    "Data/ruRU/locale-ruRU.MPQ", StringComparison.OrdinalIgnoreCase))) {
                throw new InvalidDataException(
                    "В выпуске отсутствуют русские игровые данные.");
            }
            // The quick exit needs the stored marker to equal the new manifest byte for byte, no
            // pending marker, and every listed file at its exact size; hashes are not checked
            // here.
            if (File.Exists(marker) &&
                !File.Exists(Path.Combine(folder, Pending)) &&
                File.ReadAllBytes(marker).SequenceEqual(json) &&
                missing.All(file => HasSize(Path.Combine(folder, file.Path), file.Size)))
                return;
            // Written before any download in full mode so an interruption leaves the folder
            // marked; repair never writes it.
            if (!repair)
                File.WriteAllText(Path.Combine(folder, Pending), "12340");
            // Partial files count as progress: a 100 MB file with a 40 MB part adds 60 MB, and
            // EnsureFreeSpace then wants that sum plus 1 GiB free.
            long totalMissing = missing.Sum(file => MissingBytes(folder, file));
            EnsureFreeSpace(folder, totalMissing);
            // Total uses full sizes so files skipped below still count toward the percentage.
            long total = missing.Sum(file => file.Size);
            long done = 0;
            foreach (var file in missing) {
                cancellation.ThrowIfCancellationRequested();
                string path = Destination(folder, file.Path);
                // An existing file with the right size and hash is kept without downloading.
                if (HasHash(path, file.Size, file.Hash)) {
                    done += file.Size;
                    continue;
                }
                // Offset of this file's bytes within the overall progress.
                long previous = done;
                message("Загрузка · " + Path.GetFileName(file.Path));
                var timer = Stopwatch.StartNew();
                long last = -1;
                double speed = 0;
                // The baseline resets on the first call or when the count drops, as after a 200
                // reply restarts from zero. Speed is recomputed after at least 0.25 s or at the
                // final count, e.g. 5,000,000 bytes in 0.5 s gives 10,000,000 bytes/s.
                Download(http, file, path, count => {
                    if (last < 0 || count < last) {
                        last = count;
                        speed = 0;
                        timer.Restart();
                    }
                    double seconds = timer.Elapsed.TotalSeconds;
                    if (seconds >= 0.25 || (count == file.Size && seconds > 0)) {
                        speed = (count - last) / seconds;
                        last = count;
                        timer.Restart();
                    }
                    if (bytes != null)
                        bytes(previous + count, total, speed);
                    else
                        message(Progress(file.Path, previous + count, total));
                }, cancellation);
                done += file.Size;
            }
            // The marker is staged and swapped so an interruption never leaves a half-written
            // marker.
            string stagedMarker = marker + ".new";
            File.WriteAllBytes(stagedMarker, json);
            ReplaceFile(stagedMarker, marker);
            // The pending marker goes only after the done marker is in place.
            if (!repair) File.Delete(Path.Combine(folder, Pending));
            message("Базовые файлы игры установлены.");
        }
        }
    }

    /// <summary>
    /// Rejects manifests over 64 KiB before deserializing. Schema must be 1 and build 12340. Every
    /// entry needs an allowed path, a unique path ignoring case, a size from 1 byte to 8 GiB and a
    /// lowercase SHA-256.
    /// </summary>
    private static Manifest Parse(byte[] json) {
        if (json.Length > 64 * 1024)
            throw new InvalidDataException("Список файлов игры слишком большой.");
        Manifest value;
        using (var input = new MemoryStream(json)) {
            value = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(input);
        }
        if (value == null || value.Schema != 1 || value.Build != 12340 || value.Files == null)
            throw new InvalidDataException("Сервер вернул неверную версию базовой игры.");
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in value.Files) {
            if (file == null || string.IsNullOrEmpty(file.Path) || !AssetName.IsMatch(file.Path) ||
                !seen.Add(file.Path) ||
                file.Size <= 0 || file.Size > 8L * 1024 * 1024 * 1024 ||
                string.IsNullOrEmpty(file.Hash) || !Sha256.IsMatch(file.Hash))
                throw new InvalidDataException("Список файлов базовой игры повреждён.");
        }
        // Because seen ignores case, "wow.exe" also satisfies this check.
        if (!seen.Contains("Wow.exe") || !seen.Contains("Data/patch.MPQ"))
            throw new InvalidDataException("В списке не хватает файлов WoW 3.3.5a.");
        return value;
    }

    /// <summary>
    /// A part longer than the listed size counts as the whole file, since Download discards it.
    /// </summary>
    private static long MissingBytes(string folder, Asset file) {
        string destination = Path.Combine(folder, file.Path);
        if (HasSize(destination, file.Size)) return 0;
        string temporary = destination + ".bellenia-part";
        long kept = File.Exists(temporary) ? new FileInfo(temporary).Length : 0;
        return kept <= file.Size ? file.Size - kept : file.Size;
    }

    [DataContract]
    private sealed class Manifest {
        [DataMember(Name = "schema")] public int Schema { get; set; }
        [DataMember(Name = "build")] public int Build { get; set; }
        [DataMember(Name = "files")] public Asset[] Files { get; set; }
    }

    [DataContract]
    private sealed class Asset {
        [DataMember(Name = "path")] public string Path { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Hash { get; set; }
    }

    /// <summary>
    /// Drives that are not ready are not checked, and a root DriveInfo rejects with
    /// ArgumentException skips the check.
    /// </summary>
    private static void EnsureFreeSpace(string folder, long missing) {
        try {
            var drive = new DriveInfo(Path.GetPathRoot(folder));
            if (drive.IsReady && drive.AvailableFreeSpace < missing + 1024L * 1024 * 1024)
                throw new InvalidOperationException("На выбранном диске не хватает места для полной игры.");
        } catch (ArgumentException) { }
    }

    /// <summary>
    /// Creates each parent folder and refuses any that is a reparse point, e.g. "Data/ruRU/x.MPQ"
    /// creates folder\Data and folder\Data\ruRU and returns folder\Data\ruRU\x.MPQ.
    /// </summary>
    private static string Destination(string folder, string relative) {
        var parts = relative.Split('/');
        string current = folder;
        foreach (var part in parts.Take(parts.Length - 1)) {
            current = Path.Combine(current, part);
            Directory.CreateDirectory(current);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("В папке установки обнаружена перенаправленная папка: " + current);
        }
        return Path.Combine(current, parts[parts.Length - 1]);
    }

    private static bool HasSize(string path, long size) {
        return File.Exists(path) && new FileInfo(path).Length == size;
    }

    /// <summary>
    /// Returns the digest as uppercase hex without dashes.
    /// </summary>
    private static string Hash(string file) {
        using (var input = File.OpenRead(file))
        using (var sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
        }
    }

    /// <summary>
    /// The size check runs first so wrong-sized files are never hashed.
    /// </summary>
    private static bool HasHash(string path, long size, string expected) {
        return HasSize(path, size) && string.Equals(Hash(path), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes up to three attempts, retrying only IO, HTTP and data errors, with waits of 1 then 2
    /// seconds that end early on cancellation. EndOfStreamException is an IOException, so a dropped
    /// connection resumes from the part's length, while a hash mismatch deletes the part and starts
    /// over.
    /// </summary>
    private void Download(HttpClient http, Asset file, string destination,
                          Action<long> progress, CancellationToken stop) {
        string temporary = destination + ".bellenia-part";
        // Each path segment is escaped on its own so the slashes stay separators.
        string[] encoded = file.Path.Split('/').Select(Uri.EscapeDataString).ToArray();
        Uri url = new Uri(origin, string.Join("/", encoded));
        for (int attempt = 1; ; attempt++) {
            stop.ThrowIfCancellationRequested();
            try {
            long existing = File.Exists(temporary) ? new FileInfo(temporary).Length : 0;
            if (existing > file.Size) { File.Delete(temporary); existing = 0; }
            // A part already at full size needs no request, only the hash check.
            if (existing < file.Size)
                ReadFile(http, url, temporary, existing, file.Size, progress, stop);
            if (!HasHash(temporary, file.Size, file.Hash)) {
                File.Delete(temporary);
                throw new InvalidDataException("Проверка SHA-256 не прошла: " + file.Path);
            }
            ReplaceFile(temporary, destination);
            break;
            } catch (Exception error) {
                // Cancellation wins over retrying whatever error it caused.
                stop.ThrowIfCancellationRequested();
                if (attempt >= 3 || !(error is IOException ||
                        error is HttpRequestException ||
                        error is InvalidDataException)) {
                    throw;
                }
                if (stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(attempt)))
                    stop.ThrowIfCancellationRequested();
            }
        }
    }

    private static void ReadFile(HttpClient http, Uri url, string temporary, long existing,
                                 long required, Action<long> progress,
                                 CancellationToken stop) {
        using (var request = new HttpRequestMessage(HttpMethod.Get, url)) {
            // Resumes by asking for bytes from the part's current length to the end.
            if (existing != 0)
                request.Headers.Range = new RangeHeaderValue(existing, null);
            using (var response = http.SendAsync(
                       request, HttpCompletionOption.ResponseHeadersRead, stop)
                .GetAwaiter().GetResult()) {
            response.EnsureSuccessStatusCode();
            // A 200 means the range was ignored, so writing restarts from zero and FileMode.Create
            // truncates the part. A 206 must start at the part's length and report the expected
            // total.
            if (response.StatusCode == HttpStatusCode.OK) {
                existing = 0;
            } else if (response.StatusCode != HttpStatusCode.PartialContent ||
                       response.Content.Headers.ContentRange == null ||
                       response.Content.Headers.ContentRange.From != existing ||
                       response.Content.Headers.ContentRange.Length != required) {
                throw new InvalidDataException("Сервер раздачи вернул неверный диапазон файла.");
            }
            // Disposing the stream on cancellation unblocks a pending Read; the catch below turns
            // the resulting error into a cancellation.
            using (var incoming = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (var registration = stop.Register(incoming.Dispose))
            using (var output = new FileStream(
                       temporary,
                       existing == 0 ? FileMode.Create : FileMode.Append,
                       FileAccess.Write, FileShare.Read, 256 * 1024)) {
            var data = new byte[256 * 1024];
            long received = existing;
            var lastProgress = Stopwatch.StartNew();
            // The starting offset is reported first so Install's callback sets its speed baseline
            // at the resumed count.
            progress(existing);
            while (true) {
                stop.ThrowIfCancellationRequested();
                int count;
                try {
                    count = incoming.Read(data, 0, data.Length);
                } catch (Exception) {
                    stop.ThrowIfCancellationRequested();
                    throw;
                }
                if (count == 0) break;
                // More bytes than the listed size abort the file before writing them.
                if (received + count > required)
                    throw new InvalidDataException("Размер файла на сервере изменился.");
                output.Write(data, 0, count);
                received += count;
                // Progress is reported at most about every 300 ms, plus once at the start and end.
                if (lastProgress.ElapsedMilliseconds >= 300) {
                    progress(received); lastProgress.Restart();
                }
            }
            // A short body fails here and is resumed by Download's retry.
            if (received != required)
                throw new EndOfStreamException("Соединение прервалось. Загрузка будет продолжена.");
            progress(received);
            }
            }
        }
    }

    /// <summary>
    /// Example: 512 of 2048 bytes formats as "25%" followed by the file name, in the current
    /// culture.
    /// </summary>
    private static string Progress(string path, long received, long total) {
        return string.Format(CultureInfo.CurrentCulture,
            "Полная игра {0:0}% · {1}", 100.0 * received / total, Path.GetFileName(path));
    }

    /// <summary>
    /// Copies each named file from release unless the destination already has the same size and
    /// hash. Each copy goes to a uniquely named staged file that is swapped in; the finally removes
    /// it if the swap did not.
    /// </summary>
    internal static void PlaceClient(string release, string folder) {
        foreach (string name in new[] { "benilla.exe", "patch-W.MPQ" }) {
            string source = Path.Combine(release, name);
            string destination = Path.Combine(folder, name);
            if (HasHash(destination, new FileInfo(source).Length, Hash(source))) continue;
            string staged = destination + "." + Guid.NewGuid().ToString("N") + ".new";
            try {
                File.Copy(source, staged);
                ReplaceFile(staged, destination);
            } finally { File.Delete(staged); }
        }
    }

    /// <summary>
    /// File.Replace or File.Move swaps the staged file in within one folder, so a reader sees
    /// either the old or the new file.
    /// </summary>
    private static void ReplaceFile(string staged, string target) {
        if (File.Exists(target)) File.Replace(staged, target, null);
        else File.Move(staged, target);
    }
}
