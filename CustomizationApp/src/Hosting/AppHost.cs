/*
 * Builds and owns the monitoring services, connects them to the WebView bridge and drives a
 * background sampling loop. The constructor first loads and normalizes the settings and resolves
 * the UI language. It then creates the sensor, network, process and diagnosis services around one
 * shared TimeProvider, subscribes to the bridge events, and finally starts Loop on the thread
 * pool. Each tick samples sensors, adapters and, when something needs them, processes; it feeds a
 * running diagnosis and posts the results only when the bridge can send. Services read the
 * settings through closures over one volatile field, so they see a new settings object as soon as
 * UpdateSettings assigns it. OnMessage routes UI messages, and any type it does not know is
 * offered to diagnosis, system settings and updates in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CustomizationApp.Core.Network;
using CustomizationApp.Core.Settings;
using CustomizationApp.Core.Storage;
using CustomizationApp.Sources;
using CustomizationApp.SystemSettings;

namespace CustomizationApp.Hosting;

/// <summary>
/// Eigenaar van alle services. <see cref="Tick"/> draait op een achtergrondthread,
/// wacht niet op het beeldscherm en gooit geen beelduitzonderingen.
/// </summary>
public sealed class AppHost : IDisposable
{
    private readonly AppPaths _paths;
    private readonly Core.Sensors.SensorHub _hub;
    private readonly Core.Activity.TempWarningMonitor _temps;
    private readonly NetworkSource _network;
    private readonly WifiReader _wifi;
    private readonly PublicIpService _publicIp;
    private readonly ProcessNetworkAggregator _netPerProcess;
    private readonly EtwNetworkMonitor _etw;
    private readonly ProcessSampler _processes;
    /// <summary>
    /// Only Dispose cancels this source, and that ends the outer loop; _timerReset merely restarts
    /// the current timer.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private readonly TimeProvider _time = TimeProvider.System;

    // Geannuleerd door ResetTimer, zodat de lus meteen het actuele tempo gebruikt.
    private CancellationTokenSource _timerReset = new();
    /// <summary>
    /// Volatile because the tick thread and the service closures read it while UpdateSettings,
    /// running from bridge messages, replaces the whole reference.
    /// </summary>
    private volatile AppSettings _settings;

    public AppHost(AppPaths paths, System.Windows.Threading.Dispatcher dispatcher)
    {
        _paths = paths;
        // Runs before FileLog and JsonStore touch the log directory and settings file under these
        // paths.
        paths.EnsureCreated();
        Log = new FileLog(paths.LogsDir);
        _settings = JsonStore.Load<AppSettings>(paths.SettingsFile,
            () => new AppSettings()).Normalize();
        // Must follow the settings load because it reads _settings. The Texts.T calls further down
        // depend on the language it sets.
        ApplyLanguage();
        Activity = new Core.Activity.ActivityLog(_time);

        Bridge = new Bridge(dispatcher, Log);
        _hub = new Core.Sensors.SensorHub(
            new Core.Sensors.ISensorSource[] { new LhmSensorSource(), new PerfCounterSource() },
            _time,
            (name, ex) => Log.Error($"Bron {name} faalde", ex));
        _temps = new Core.Activity.TempWarningMonitor(Activity, () => _settings);
        _network = new NetworkSource(
            new NetworkUsageStore(paths.NetworkUsageFile, _time),
            () => _settings, _time);
        // Receives CanSend as a delegate, so the current bridge state is read on each call rather
        // than fixed at construction.
        _wifi = new WifiReader(() => Bridge.CanSend);
        _publicIp = new PublicIpService(() => _settings);
        _netPerProcess = new ProcessNetworkAggregator(_time);
        _etw = new EtwNetworkMonitor(_netPerProcess, ex => Log.Error("ETW-netwerksessie", ex));
        _processes = new ProcessSampler(new GpuEngineSampler(), _netPerProcess, _time);
        // The service is handed ResetTimer, which lets it restart the sampling timer at the
        // current interval.
        Diagnosis = new Diagnostics.DiagnosisService(
            new Core.Diagnostics.DiagnosisStore(
                System.IO.Path.Combine(paths.Root, "diagnoses"), _time),
            () => _settings, _network, _processes,
            () => _etw.IsRunning, () => _hub.Latest, Bridge, Activity, Log, dispatcher, _time,
            ResetTimer);

        // Every new event re-posts the whole Recent list, not just the added event; Bridge.Post
        // drops it while the UI cannot receive it.
        Activity.Added += _ => Bridge.Post("activity", new { events = Activity.Recent });
        Bridge.Ready += OnUiReady;
        // Posts were dropped while the window was hidden, so a resume sends the same full state
        // that a fresh ready does.
        Bridge.Resumed += () =>
        {
            Bridge.Post("resumed", new { });
            OnUiReady();
        };
        Bridge.Received += OnMessage;

        Log.Info($"Gestart (admin={Environment.IsPrivilegedProcess}, etw={_etw.IsRunning})");
        Activity.Add(Core.Activity.ActivityKind.Info,
            Core.Localization.Texts.T("app.started"));
        if (!Environment.IsPrivilegedProcess)
        {
            Activity.Add(Core.Activity.ActivityKind.Warning,
                Core.Localization.Texts.T("app.notAdmin"));
        }
        SystemSettings = new SystemSettingsHandler(Bridge, Activity, Log, _time);
        Updates = new Updates.UpdateService(() => _settings, Bridge, Activity, Log, paths, _time);
        if (_settings.AutostartEnabled)
        {
            // Autostart is refreshed off the constructor thread; a failure is only logged.
            _ = Task.Run(() =>
            {
                try { AutostartService.Set(true); }
                catch (Exception ex) { Log.Error("Autostart bijwerken mislukt", ex); }
            });
        }
        // Diagnoses die door stroomuitval of een crash niet afliepen, herstellen.
        var recovered = Diagnosis.RecoverInterrupted();
        if (recovered.Count > 0)
        {
            Log.Info("Onderbroken diagnoses hersteld: " + string.Join(", ", recovered));
        }
        // Started last, after every service and subscription exists. The task is not awaited, and
        // cancelling _cts in Dispose ends it.
        _ = Task.Run(() => Loop(_cts.Token));
    }

    public AppSettings Settings => _settings;
    public FileLog Log { get; }
    public Bridge Bridge { get; }
    public Core.Activity.ActivityLog Activity { get; }
    public event Action? LanguageChanged;

    private void ApplyLanguage()
    {
        // Stays null when the key or value is missing or when reading throws one of the filtered
        // exceptions; Resolve then receives null for it.
        string? user = null;
        try
        {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"Software\PCHub");
            user = key?.GetValue("Language") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        { }

        Core.Localization.Texts.Language =
            Core.Localization.Languages.Resolve(
                _settings.Language, user,
                System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    }

    private void PostSettings() =>
        Bridge.Post("settings", new { settings = _settings, language = Core.Localization.Texts.Language });

    public SystemSettingsHandler SystemSettings { get; }

    public Updates.UpdateService Updates { get; }
    public Diagnostics.DiagnosisService Diagnosis { get; }

    public int SensorCount => _hub.Latest.Count;

    /// <summary>
    /// Installs a fresh source before cancelling the old one, so the loop's next linked token is
    /// not already cancelled. The exchange makes each concurrent reset cancel a different source.
    /// </summary>
    public void ResetTimer() =>
        Interlocked.Exchange(ref _timerReset, new CancellationTokenSource()).Cancel();

    /// <summary>
    /// While a diagnosis runs, the loop samples every 1000 ms whatever the setting. For example, a
    /// 3000 ms setting becomes 1000 during the diagnosis and 3000 again once it ends.
    /// </summary>
    private int CurrentInterval => Diagnosis.IsRunning ? 1000 : _settings.RefreshIntervalMs;

    private async Task Loop(CancellationToken ct)
    {
        // PeriodicTimer kent geen veranderend tempo: bij een reset of tempowijziging
        // begint een nieuwe timer met het actuele tempo.
        while (!ct.IsCancellationRequested)
        {
            var interval = CurrentInterval;
            // Captures the token of the current _timerReset source, so it cancels on shutdown or
            // on the next ResetTimer.
            using var reset = CancellationTokenSource.CreateLinkedTokenSource(ct, _timerReset.Token);
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(interval));
            // Only resets are swallowed here. When ct itself is cancelled, the filter lets the
            // exception leave Loop.
            try
            {
                // Cancelling the linked token makes the wait throw OperationCanceledException,
                // which the catch below handles.
                while (await timer.WaitForNextTickAsync(reset.Token).ConfigureAwait(false))
                {
                    try
                    {
                        // Failures are caught per tick, so one bad sample does not end the loop.
                        Tick();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Tick mislukt", ex);
                    }

                    // Checked after every tick, so a diagnosis starting or ending, or a changed
                    // setting, rebuilds the timer even without ResetTimer. Breaking out disposes
                    // this timer and the linked source.
                    if (CurrentInterval != interval)
                    {
                        break; // tempo gewijzigd en geen reset: door met het nieuwe tempo
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // reset: opnieuw met het actuele tempo
            }
        }
    }

    private void Tick()
    {
        // Tijdens een diagnose: prioriteit omhoog.
        var diagnosing = Diagnosis.IsRunning;
        // Tick runs on pool threads, which are reused, so the finally block sets the priority back
        // to Normal.
        Thread.CurrentThread.Priority = diagnosing ? ThreadPriority.AboveNormal : ThreadPriority.Normal;
        var sw = Stopwatch.StartNew();
        // Cumulative checkpoints. The log subtracts neighbouring values, so t1=200 and t2=900
        // report the network stage as 700 ms.
        long t1 = 0, t2 = 0, t3 = 0, t4 = 0;

        try
        {
            _hub.Tick();
            _temps.Evaluate(_hub.Latest);
            t1 = sw.ElapsedMilliseconds;
            var adapters = _network.SampleAdapters();
            t2 = sw.ElapsedMilliseconds;
            // Processen alleen meten als een diagnose of het beeldscherm ze nodig heeft.
            var procs = diagnosing || Bridge.CanSend ? _processes.Sample() : null;
            t3 = sw.ElapsedMilliseconds;
            if (diagnosing)
            {
                // procs is non-null here because diagnosing forces the process sample above.
                Diagnosis.OnTick(_hub.Latest, adapters, procs);
            }
            t4 = sw.ElapsedMilliseconds;

            // Sampling and the diagnosis run even when the window is hidden; only posting to the
            // UI is skipped, also for a window shown after the processes were left unsampled.
            if (!Bridge.CanSend || procs is null)
            {
                return;
            }
            // Each post is serialized immediately and then queued to the dispatcher by
            // Bridge.Post.
            Bridge.Post("sensors", new { readings = _hub.Latest });
            Bridge.Post("network", NetworkSnapshot(adapters));
            Bridge.Post("processes", new { cpu = procs.ByCpu, ram = procs.ByRam, gpu = procs.ByGpu, network = procs.ByNet });
        }
        finally
        {
            Thread.CurrentThread.Priority = ThreadPriority.Normal;
            // Only ticks over 1500 ms are logged, with a per-stage breakdown.
            if (sw.ElapsedMilliseconds > 1500)
            {
                Log.Info($"Trage meting: {sw.ElapsedMilliseconds} ms " +
                    $"(sensoren {t1}, netwerk {t2 - t1}, processen {t3 - t2}, diagnose {t4 - t3})");
            }
        }
    }

    private NetworkSnapshot NetworkSnapshot(IReadOnlyList<AdapterInfo> adapters)
    {
        // Takes the first ten entries that Rates returns for a 5 second window and names each pid
        // through the process sampler.
        var perProcess = _netPerProcess.Rates(TimeSpan.FromSeconds(5))
            .Take(10)
            .Select(r => new ProcessNetRow(r.Pid, _processes.NameOf(r.Pid), r.Up, r.Down))
            .ToList();
        return new NetworkSnapshot(
            adapters, _network.Ping, _publicIp.Current, _wifi.Current, _wifi.State,
            _network.Usage, perProcess);
    }

    private void OnUiReady()
    {
        // Sends the full UI state: settings, activity, sensors if present, then the diagnosis,
        // system-settings and update status.
        PostSettings();
        Bridge.Post("activity", new { events = Activity.Recent });
        // If the ready message arrives before the first tick, the hub has no readings and nothing
        // is sent.
        if (_hub.Latest.Count > 0)
        {
            Bridge.Post("sensors", new { readings = _hub.Latest });
        }
        Diagnosis.PostState();
        Diagnosis.PostCapabilities();
        SystemSettings.PostPending();
        Updates.PostStatus();
    }

    private void OnMessage(Core.Bridge.BridgeEnvelope msg)
    {
        switch (msg.Type)
        {
            case "getHistory":
            {
                // GetProperty throws when sensorId is missing; Bridge catches and logs exceptions
                // thrown by Received handlers. A JSON null becomes an empty id.
                var id = msg.Payload.GetProperty("sensorId").GetString() ?? "";
                Bridge.Post("history", new { sensorId = id, points = _hub.History(id) });
                break;
            }
            case "killProcess":
            {
                var pid = msg.Payload.GetProperty("pid").GetInt32();
                // The name is looked up before the kill attempt and used in the success message.
                var name = _processes.NameOf(pid);
                if (_processes.Kill(pid))
                {
                    Activity.Add(Core.Activity.ActivityKind.Info,
                        Core.Localization.Texts.T("process.stopped", name));
                }
                else
                {
                    Bridge.Post("error", new { message = Core.Localization.Texts.T("process.cannotStop") });
                }
                break;
            }
            case "saveSnapshot":
            {
                // Write receives the History method as a delegate, so it can fetch the history of
                // each sensor itself; it returns the JSON path and the CSV summary.
                var (json, csv) = Core.Snapshots.SnapshotExporter.Write(
                    _paths.SnapshotsDir, _hub.Latest, _hub.History, _time.GetLocalNow());
                Bridge.Post("snapshotSaved", new { path = json, summary = csv });
                Activity.Add(Core.Activity.ActivityKind.Info,
                    Core.Localization.Texts.T("snapshot.saved"));
                break;
            }
            case "updateSettings":
                UpdateSettings(JsonSerializer.Deserialize<AppSettings>(
                    msg.Payload.GetProperty("settings"), Core.Bridge.BridgeProtocol.Options)!);
                break;
            case "openSnapshotsFolder":
                Directory.CreateDirectory(_paths.SnapshotsDir);
                // The directory is created first so Explorer has something to open. The path is
                // quoted so a folder with spaces reaches Explorer as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_paths.SnapshotsDir}\"")
                {
                    UseShellExecute = true,
                });
                break;
            // The handlers are tried in order (diagnosis, system settings, updates); the first one
            // that returns true stops the chain.
            default:
                // Diagnose, systeeminstellingen en bijwerker: pas als onbekend melden als geen
                // enkele het bericht afgehandeld heeft.
                if (!Diagnosis.Handle(msg) && !SystemSettings.Handle(msg) && !Updates.Handle(msg))
                {
                    Log.Error($"Onbekend berichttype '{msg.Type}'");
                }
                break;
        }
    }

    private void UpdateSettings(AppSettings incoming)
    {
        // Kept so each field can be compared against its old value after the swap.
        var previous = _settings;
        var normalized = incoming.Normalize();

        // Autostart pas doorvoeren na succesvolle taakregistratie.
        if (normalized.AutostartEnabled != previous.AutostartEnabled)
        {
            try
            {
                // If this throws, normalized keeps the previous autostart flag, so the saved file
                // and the UI match the real state. Switching autostart on and failing saves false.
                AutostartService.Set(normalized.AutostartEnabled);
            }
            catch (Exception ex)
            {
                Log.Error("Autostart wijzigen mislukt", ex);
                Bridge.Post("error", new { message = Core.Localization.Texts.T("autostart.failed") });
                normalized = normalized with { AutostartEnabled = previous.AutostartEnabled };
            }
        }

        // Assigned before the save and the side effects, because ApplyLanguage, the public IP
        // refresh and the update check all read the new settings through _settings.
        _settings = normalized;
        JsonStore.Save(_paths.SettingsFile, normalized);

        if (normalized.PublicIpEnabled != previous.PublicIpEnabled)
        {
            _publicIp.Refresh();
        }
        // Checks for updates only when the source changed to a non-empty value; the check is not
        // awaited.
        if (normalized.UpdateSource != previous.UpdateSource && normalized.UpdateSource.Length > 0)
        {
            _ = Updates.CheckAsync(false);
        }
        if (normalized.Language != previous.Language)
        {
            ApplyLanguage();
            LanguageChanged?.Invoke();
        }
        // Posted after ApplyLanguage, so the language field already holds the newly resolved
        // language.
        PostSettings();
        Activity.Add(Core.Activity.ActivityKind.Info,
            Core.Localization.Texts.T("settings.saved"));
    }

    public void Dispose()
    {
        // The diagnosis is stopped and given up to 5 seconds to finish before the sensor, network
        // and ETW services it reads from are disposed.
        if (Diagnosis.IsRunning)
        {
            Diagnosis.Stop(true, true);
        }
        Diagnosis.WaitIdle(TimeSpan.FromSeconds(5));
        SystemSettings.Dispose();
        Updates.Dispose();
        // The loop is cancelled before the services it samples are disposed.
        _cts.Cancel();
        _etw.Dispose();
        _wifi.Dispose();
        _publicIp.Dispose();
        _network.Dispose();
        _hub.Dispose();
        Log.Info("Afgesloten");
    }
}
