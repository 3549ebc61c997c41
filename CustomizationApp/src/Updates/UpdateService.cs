/*
 * Checks the update sources on an hourly timer or on request, accepts only signed manifests,
 * downloads and hash-checks the package, then leaves the swap of the running program folder to a
 * generated PowerShell script and asks the host to exit. CheckAsync and InstallAsync share the
 * one-slot semaphore _busy, so only one of them runs at a time and a call that finds it taken
 * returns at once. A successful check stores the chosen manifest and its location, and
 * InstallAsync does nothing without them. Every status change goes through Set, which rebuilds
 * _status and posts it to the page. The last check time and the last announced version are kept in
 * a JSON file, so they survive restarts.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using CustomizationApp.Core.Activity;
using CustomizationApp.Core.Bridge;
using CustomizationApp.Core.Localization;
using CustomizationApp.Core.Settings;
using CustomizationApp.Core.Storage;
using CustomizationApp.Core.Updates;
using CustomizationApp.Hosting;

namespace CustomizationApp.Updates;

/// <summary>
/// Self-update van PC Hub: controleert per uur (en op knopdruk) de update-bronnen,
/// controleert de handtekening en SHA256, en vervangt de draaiende programmafolder via
/// een aparte helper die na het afsluiten robuust met robocopy kopieert.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private readonly Func<AppSettings> _settings;
    private readonly Bridge _bridge;
    private readonly ActivityLog _activity;
    private readonly FileLog _log;
    private readonly AppPaths _paths;
    private readonly TimeProvider _time;
    private readonly string _publicKey;
    /// <summary>
    /// The first tick comes two minutes after construction and then one every hour; each tick runs
    /// AutoCheck, and nothing awaits the task it returns.
    /// </summary>
    private readonly Timer _timer;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The slot is taken with WaitAsync(0), so overlapping checks or installs are dropped rather
    /// than queued.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private State _state;
    private UpdateStatusInfo _status;
    /// <summary>
    /// Filled by a check that finds an update. A later check without one clears it, and that alone
    /// stops InstallAsync, which needs both this field and the location to be non-null.
    /// </summary>
    private UpdateManifest? _available;
    private string? _availableManifestLocation;

    /// <summary>Toont een melding (titel, tekst) via de tray-icoon; null tot die is gekoppeld.</summary>
    public Action<string, string>? Notify { get; set; }
    /// <summary>Sluit het hele programma zodat de installatie het draaiende bestand kan vervangen.</summary>
    public Action? ExitForUpdate { get; set; }

    /// <summary>
    /// Strips build metadata after '+', so "1.4.2+abc123" becomes "1.4.2". Falls back to "0.0.0"
    /// when there is no entry assembly or no informational version attribute.
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "0.0.0";
            var plus = v.IndexOf('+');
            return plus >= 0 ? v[..plus] : v;
        }
    }

    private string StateFile => Path.Combine(_paths.Root, "update-state.json");

    public UpdateService(Func<AppSettings> settings, Bridge bridge, ActivityLog activity, FileLog log,
        AppPaths paths, TimeProvider time, string? publicKeyPem = null)
    {
        _settings = settings;
        _bridge = bridge;
        _activity = activity;
        _log = log;
        _paths = paths;
        _time = time;
        // A key passed in takes precedence over the built-in UpdateKeys key.
        _publicKey = publicKeyPem ?? UpdateKeys.PublicKeyPem;
        // The factory gives JsonStore.Load an empty State, with no last check and nothing
        // announced, to fall back on.
        _state = JsonStore.Load(StateFile, () => new State());
        // The page gets the stored last check time before any check has run.
        _status = new UpdateStatusInfo("idle", CurrentVersion, null, null, null, null, _state.LastCheck);
        // The discard means an exception from AutoCheck is not observed by the timer.
        _timer = new Timer(_ => _ = AutoCheck(), null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(1));
    }

    /// <summary>Stuurt de actuele status naar de pagina (ook na een herstart van het dashboard).</summary>
    public void PostStatus() => _bridge.Post("updateStatus", _status);

    /// <summary>Gateway-delegaat. Geeft true als het bericht een update-bericht was.</summary>
    public bool Handle(BridgeEnvelope msg)
    {
        // Check and install are started without awaiting, so the bridge handler returns at once.
        // Their progress reaches the page through the posts that Set makes.
        switch (msg.Type)
        {
            case "updateStatus": PostStatus(); return true;
            case "updateCheck": _ = CheckAsync(manual: true); return true;
            case "updateInstall": _ = InstallAsync(); return true;
            default: return false;
        }
    }

    private async Task AutoCheck()
    {
        // The setting is read on every tick, so switching it off takes effect without a restart.
        if (!_settings().AutoUpdateCheck) return;
        // The hourly tick only asks. Whether a check is due is decided from the persisted
        // LastCheck, so the timing carries across restarts.
        if (!UpdateRules.IsCheckDue(_state.LastCheck, _time.GetUtcNow())) return;
        await CheckAsync(manual: false);
    }

    /// <summary>Controleert alle bronnen en bewaart de status. Geeft true als er een update is.</summary>
    public async Task<bool> CheckAsync(bool manual)
    {
        // Returns false without waiting when an install or another check holds the slot.
        if (!await _busy.WaitAsync(0)) return false;
        try
        {
            Set("checking");
            var results = new List<SourceResult>();
            // Sources are read one after another. ReadSource turns unreachable or missing sources
            // into outcomes, so one failing source does not stop the others from being read.
            foreach (var location in UpdateSources.All(_settings().UpdateSource,
                         "https://updates.example/pchub/updates/", "C:\\PCHub builds\\updates"))
                results.Add(await ReadSource(location));

            var decision = UpdateRules.Decide(results, CurrentVersion);
            // LastCheck advances whatever the outcome, including errors.
            _state = _state with { LastCheck = _time.GetUtcNow() };
            if (decision.State != "available")
            {
                _available = null;
                SaveState();
                // Only "upToDate" sets latest to the current version. Otherwise null is passed,
                // and Set keeps the previously known latest version.
                Set(decision.State, latest: decision.State == "upToDate" ? CurrentVersion : null, message: decision.Error);
                // Only manual checks show an error message; automatic checks report the error only
                // through the status message.
                if (manual && decision.Error != null)
                    _bridge.Post("error", new { message = Texts.T("update.err." + decision.Error) });
                return false;
            }

            var m = decision.Chosen!.Manifest;
            _available = m;
            _availableManifestLocation = decision.Chosen.Location;
            Set("available", m.Version, m.Notes);
            // Each version is announced once, and NotifiedVersion is persisted, so hourly checks
            // and restarts do not repeat it. A manual check adds the activity entry and marks the
            // version as announced without a tray notification.
            if (_state.NotifiedVersion != m.Version)
            {
                _activity.Add(ActivityKind.System, Texts.T("update.activity.available", m.Version));
                if (!manual) Notify?.Invoke(Texts.T("update.notify.title"), Texts.T("update.notify.text", m.Version));
                _state = _state with { NotifiedVersion = m.Version };
            }
            SaveState();
            return true;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// A missing file or an HTTP 404 gives Missing, which is kept apart from Unreachable. Any other
    /// non-success status throws from EnsureSuccessStatusCode, and a 30-second timeout surfaces as
    /// TaskCanceledException; both end up as Unreachable.
    /// </summary>
    private async Task<SourceResult> ReadSource(string location)
    {
        string content;
        try
        {
            if (UpdateRules.IsLocal(location))
            {
                if (!File.Exists(location)) return new SourceResult(location, SourceOutcome.Missing);
                content = await File.ReadAllTextAsync(location);
            }
            else
            {
                using var resp = await _http.GetAsync(location);
                if (resp.StatusCode == HttpStatusCode.NotFound) return new SourceResult(location, SourceOutcome.Missing);
                resp.EnsureSuccessStatusCode();
                content = await resp.Content.ReadAsStringAsync();
            }
        }
        catch (Exception e) when (e is IOException or HttpRequestException or TaskCanceledException
                                       or UnauthorizedAccessException)
        {
            _log.Info($"Update-controle: {location} niet bereikbaar: {e.Message}");
            return new SourceResult(location, SourceOutcome.Unreachable);
        }

        // Content that does not parse counts as Invalid. A manifest is trusted only after its
        // signature verifies against _publicKey; otherwise the rejection is logged as an error.
        var manifest = UpdateManifest.Parse(content);
        if (manifest == null) return new SourceResult(location, SourceOutcome.Invalid);
        if (!UpdateSigner.Verify(manifest, _publicKey))
        {
            _log.Error($"Update {manifest.Version} van {location} geweigerd: handtekening klopt niet");
            return new SourceResult(location, SourceOutcome.BadSignature);
        }
        return new SourceResult(location, SourceOutcome.Found, manifest);
    }

    /// <summary>Downloadt het pakket, controleert de hash en start de updater.</summary>
    public async Task InstallAsync()
    {
        // The manifest and its location are read before the slot is taken. A missing one returns
        // without touching _busy.
        var m = _available;
        var location = _availableManifestLocation;
        if (m == null || location == null) return;
        if (!await _busy.WaitAsync(0)) return;
        string? work = null;
        // Tells finally whether the script now owns the work folder or whether it must be deleted
        // here.
        var started = false;
        try
        {
            work = ProtectedWorkDir();
            var zip = Path.Combine(work, "update.zip");
            Set("downloading", m.Version, m.Notes, progress: 0);
            var packageSource = UpdateRules.ResolvePackage(location, m.Url);
            if (UpdateRules.IsLocal(packageSource))
            {
                // A local package is copied in one step, so the progress shown stays at 0.
                File.Copy(packageSource, zip, overwrite: true);
            }
            else
            {
                await Download(packageSource, zip, m);
            }

            // The comparison ignores case, so upper- and lower-case hex digests both match. On a
            // mismatch, finally deletes the work folder.
            if (!string.Equals(UpdateSigner.FileSha256(zip), m.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Set("error", m.Version, message: "hash");
                return;
            }

            Set("installing", m.Version, m.Notes);
            var staging = Path.Combine(work, "files");
            ZipFile.ExtractToDirectory(zip, staging);
            // The package must have the executable at its root, because the script copies staging
            // over the install folder as is.
            if (!File.Exists(Path.Combine(staging, "PCHub.exe")))
            {
                Set("error", m.Version, message: "noExe");
                return;
            }

            // The script gets the process id to wait for this process to end, and the executable
            // path to start it again afterwards.
            var script = UpdaterScript(work, staging, AppContext.BaseDirectory,
                Environment.ProcessPath!, Environment.ProcessId, m.Version);
            _log.Info($"Update {m.Version} wordt geïnstalleerd vanuit {work}");
            _activity.Add(ActivityKind.System, Texts.T("update.activity.installing", m.Version));
            // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the script needs no command-line quoting.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(psi);
            // Set before ExitForUpdate so that finally keeps the work folder for the script. The
            // process must end within the script's 60-second wait, or the script stops without
            // changing anything.
            started = true;
            ExitForUpdate?.Invoke();
        }
        catch (Exception e)
        {
            _log.Error("Update installeren mislukt", e);
            Set("error", m.Version, message: "installFailed");
        }
        finally
        {
            // Once started, the script removes the work folder; a failure before that removes it
            // here.
            if (!started && work != null)
                try { Directory.Delete(work, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            _busy.Release();
        }
    }

    private async Task Download(string url, string target, UpdateManifest m)
    {
        // Only URLs that UpdateRules.IsAllowedUrl accepts are fetched.
        if (!UpdateRules.IsAllowedUrl(url)) throw new InvalidOperationException("Pakketadres is niet toegestaan (alleen https).");
        // ResponseHeadersRead lets the body be streamed to disk rather than buffered whole in
        // memory.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(target);
        var buffer = new byte[81920];
        long done = 0;
        var lastPct = -1;
        int n;
        while ((n = await src.ReadAsync(buffer)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n));
            done += n;
            // Without a positive Content-Length there is no progress beyond 0, and the check also
            // avoids dividing by zero.
            if (total is > 0)
            {
                // For example, 40,000,000 of 80,000,000 bytes gives 50. A new status is posted
                // only when the whole percentage changes, so there are at most 101 posts.
                var pct = (int)(done * 100 / total.Value);
                if (pct != lastPct)
                {
                    lastPct = pct;
                    Set("downloading", m.Version, m.Notes, progress: pct);
                }
            }
        }
    }

    private string UpdaterScript(string work, string staging, string installDir, string exe, int pid, string version)
    {
        // Makes a PowerShell single-quoted literal, doubling inner quotes. Such literals do not
        // expand variables, so paths are inserted verbatim.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        var log = Path.Combine(_paths.LogsDir, "update.log");
        // The version is escaped the same way because it is placed inside single-quoted script
        // strings.
        var v = version.Replace("'", "''");
        // The script waits up to 60 s for the process to exit, backs up the install folder into
        // work\backup, and then copies staging over it. Robocopy exit codes of 8 and above mean
        // failure. A failed backup aborts the update and restarts the old program. A failed copy,
        // or a copied executable whose ProductVersion does not start with the version, restores
        // the backup. The program is always restarted afterwards, and the work folder is removed
        // two seconds later.
        return $@"$ErrorActionPreference = 'Continue'
$log = {Q(log)}
function Log($m) {{ Add-Content -Path $log -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $m) }}
$src = {Q(staging.TrimEnd('\\'))}
$dst = {Q(installDir.TrimEnd('\\'))}
$bak = {Q(Path.Combine(work, "backup"))}
$exe = {Q(exe)}
Log 'Update naar {v} gestart; wachten tot PC Hub afgesloten is'
$p = Get-Process -Id {pid} -ErrorAction SilentlyContinue
if ($p) {{ $null = $p.WaitForExit(60000) }}
if (Get-Process -Id {pid} -ErrorAction SilentlyContinue) {{ Log 'PC Hub sloot niet binnen 60 s af; update afgebroken, niets gewijzigd'; exit 1 }}
Start-Sleep -Milliseconds 500
robocopy $dst $bak /E /R:2 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null
if ($LASTEXITCODE -ge 8) {{ Log ""Reservekopie mislukt (robocopy $LASTEXITCODE); update afgebroken""; Start-Process -FilePath $exe; exit 1 }}
robocopy $src $dst /E /R:5 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null
$code = $LASTEXITCODE
$now = (Get-Item -LiteralPath $exe -ErrorAction SilentlyContinue).VersionInfo.ProductVersion
if ($code -ge 8 -or -not (""$now"" -like '{v}*')) {{
    Log ""Bijwerken mislukt (robocopy $code, versie '$now'); reservekopie wordt teruggezet""
    robocopy $bak $dst /E /R:5 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null
    Log ""Oude versie teruggezet (robocopy $LASTEXITCODE)""
}} else {{ Log ""Bijgewerkt naar $now"" }}
Start-Process -FilePath $exe
Log 'PC Hub gestart'
Start-Sleep -Seconds 2
Remove-Item -LiteralPath {Q(work)} -Recurse -Force -ErrorAction SilentlyContinue";
    }

    /// <summary>
    /// Werkmap voor downloads en uitpakken. Als PC Hub zelf als Administrator draait,
    /// wordt die van Administrators en SYSTEM uitsluitend beschreven map op machine-niveau
    /// gebruikt, zodat niemand tussen hash-controle en installatie bestanden kan verwisselen.
    /// </summary>
    private static string ProtectedWorkDir()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCHub");
        var updates = Path.Combine(root, "update");
        // Only an elevated process locks the folders down. Otherwise the folder is created with
        // whatever permissions it inherits.
        if (Environment.IsPrivilegedProcess)
        {
            var adminSid = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            var systemSid = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
            var security = new System.Security.AccessControl.DirectorySecurity();
            // Drops inherited rules, so only the Administrators and SYSTEM full-control rules
            // apply.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { adminSid, systemSid })
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    sid, System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            // Each level is checked for being a reparse point before its ACL is set, so the rules
            // are not applied through a link to some other location.
            foreach (var path in new[] { root, updates })
            {
                Directory.CreateDirectory(path);
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Onveilige updatemap (koppeling).");
                new DirectoryInfo(path).SetAccessControl(security);
            }
        }
        else
        {
            Directory.CreateDirectory(updates);
        }

        // A random name per install keeps concurrent or leftover work folders apart; the script
        // deletes this folder when it finishes, InstallAsync when the install fails before it.
        var work = Path.Combine(updates, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // The new work folder gets the same link check as its parents.
        if ((File.GetAttributes(work) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Onveilige updatemap (koppeling).");
        return work;
    }

    /// <summary>
    /// A null latest keeps the previous value. Null notes keep the previous notes, except when
    /// entering "available", where they are cleared. Message and progress are never carried over,
    /// so each call resets them when omitted. For example, Set("error", v, message: "hash") keeps
    /// the notes from "downloading" but drops its progress.
    /// </summary>
    private void Set(string state, string? latest = null, string? notes = null,
        string? message = null, int? progress = null)
    {
        _status = new UpdateStatusInfo(state, CurrentVersion,
            latest ?? _status.Latest,
            notes ?? (state == "available" ? null : _status.Notes),
            message, progress, _state.LastCheck);
        PostStatus();
    }

    /// <summary>
    /// Only IOException is caught and logged, so a failed save does not abort the check.
    /// </summary>
    private void SaveState()
    {
        try
        {
            JsonStore.Save(StateFile, _state);
        }
        catch (IOException e)
        {
            _log.Error("Update-status opslaan mislukt", e);
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// The shape of update-state.json. Both values are optional, so an empty State means never
    /// checked and nothing announced.
    /// </summary>
    private sealed record State(DateTimeOffset? LastCheck = null, string? NotifiedVersion = null);
}
