# Prepares the current client release in the cache folder for the launcher: reads the release list
# from the update server, downloads benilla.exe and patch-W.MPQ into the release's own folder,
# checks each by SHA-256 and reuses files already verified there. -LauncherProtocol prints the WR:
# lines that Launcher.Prepare reads; on failure the reason goes to standard error with exit code 1.
param([Parameter(Mandatory = $true)][string]$CacheDirectory, [switch]$PrepareOnly, [switch]$LauncherProtocol)
$ErrorActionPreference = 'Stop'
$Root = 'https://updates.example/downloads/'
# Launcher.Prepare reads both streams as UTF-8, whatever code page the console has, so a release
# path or message in Cyrillic reaches it unchanged.
$Out = New-Object IO.StreamWriter ([Console]::OpenStandardOutput()), (New-Object Text.UTF8Encoding $false); $Out.AutoFlush = $true
$Err = New-Object IO.StreamWriter ([Console]::OpenStandardError()), (New-Object Text.UTF8Encoding $false); $Err.AutoFlush = $true
function Report([string]$line) { if ($LauncherProtocol) { $Out.WriteLine('WR:' + $line) } }
function Hash([string]$path) { (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash.ToLowerInvariant() }
try
{   Add-Type -AssemblyName System.Net.Http
    [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
    $http = New-Object System.Net.Http.HttpClient
    Report 'check'
    $list = $http.GetStringAsync($Root + 'client/release.json').GetAwaiter().GetResult() | ConvertFrom-Json
    # The release name becomes a folder name, so only plain hex is taken.
    if ($list.release -notmatch '^[0-9a-f]{12}$') { throw 'Сервер вернул неверный список выпуска.' }
    $folder = Join-Path $CacheDirectory ('release-' + $list.release)
    New-Item -ItemType Directory -Force -Path $folder | Out-Null
    foreach ($name in 'benilla.exe', 'patch-W.MPQ')
    {   $file = $list.files | Where-Object { $_.name -eq $name }
        if (-not $file) { throw "В выпуске нет файла $name." }
        $path = Join-Path $folder $name
        # A file already verified for this release is kept without downloading.
        if ((Test-Path -LiteralPath $path) -and (Hash $path) -eq $file.sha256) { continue }
        Report ('download:' + $name)
        $response = $http.GetAsync($Root + 'client/' + $list.release + '/' + $name,
            [Net.Http.HttpCompletionOption]::ResponseHeadersRead).GetAwaiter().GetResult()
        $response.EnsureSuccessStatusCode() | Out-Null
        $stream = $response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()
        $output = [IO.File]::Create($path + '.part')
        try
        {   $buffer = New-Object byte[] 262144; $count = 0; $last = 0
            $clock = [Diagnostics.Stopwatch]::StartNew()
            # Progress goes out about every 300 ms and once at the end.
            while (($read = $stream.Read($buffer, 0, $buffer.Length)) -gt 0)
            {   $output.Write($buffer, 0, $read); $count += $read
                if ($clock.ElapsedMilliseconds - $last -ge 300 -or $count -eq $file.size)
                {   $last = $clock.ElapsedMilliseconds
                    Report ('bytes:{0}:{1}:{2}' -f $count, $file.size, [long]($count / [Math]::Max($clock.Elapsed.TotalSeconds, 0.001)))
                }
            }
        }
        finally { $output.Dispose(); $stream.Dispose(); $response.Dispose() }
        Report ('verify:' + $name)
        if ((Hash ($path + '.part')) -ne $file.sha256)
        {   Remove-Item -LiteralPath ($path + '.part')
            throw "Контрольная сумма файла $name не совпала."
        }
        Move-Item -LiteralPath ($path + '.part') -Destination $path -Force
    }
    Report ('ready:' + $folder)
}
catch { $Err.WriteLine($_.Exception.Message); exit 1 }
