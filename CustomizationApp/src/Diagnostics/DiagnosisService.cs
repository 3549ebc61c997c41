/*
 * Records one diagnosis run at a time, sampling sensors, network, top processes and an optional
 * target program on each shared tick. Start builds the recorder and an optional CPU stress load,
 * and OnTick adds a sample each tick and ends the run once its duration is reached. Finish
 * detaches the run under the lock, and FinishCore then stops the helpers and saves a record built
 * by Build. All run state sits in fields guarded by _gate, and _finishing keeps a new Start out
 * while saving is still in progress. Handle maps bridge messages to these operations and to store
 * queries; PostState reports live values and resends a finished id that could not be delivered
 * earlier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using CustomizationApp.Core.Activity;
using CustomizationApp.Core.Bridge;
using CustomizationApp.Core.Diagnostics;
using CustomizationApp.Core.Localization;
using CustomizationApp.Core.Network;
using CustomizationApp.Core.Sensors;
using CustomizationApp.Core.Settings;
using CustomizationApp.Hosting;
using CustomizationApp.Sources;

namespace CustomizationApp.Diagnostics;

public sealed partial class DiagnosisService
{
    /// <summary>
    /// Process name left out of the picker list in the processList message, so the app does not
    /// offer to diagnose itself.
    /// </summary>
    private const string OwnName = "PCHub";

    private readonly DiagnosisStore _store;
    private readonly Func<AppSettings> _settings;
    private readonly NetworkSource _network;
    private readonly ProcessSampler _processes;
    private readonly Func<bool> _etwRunning;
    private readonly Func<IReadOnlyList<SensorReading>> _latest;
    private readonly Bridge _bridge;
    private readonly ActivityLog _activity;
    private readonly FileLog _log;
    private readonly Dispatcher _dispatcher;
    private readonly TimeProvider _time;
    private readonly Action _fastTickChanged;

    /// <summary>
    /// Guards _rec and the per-run fields below; a non-null _rec is what marks a run as active.
    /// </summary>
    private readonly object _gate = new();
    private DiagnosisRecorder? _rec;
    private string? _id;
    private long _startTicks;
    private StressRunner? _stress;
    /// <summary>
    /// Index of the sample at which the stress load was stopped for heat; while set it blocks a
    /// second abort and freezes the score.
    /// </summary>
    private int? _stressAbortIndex;
    private string? _stressAbortReason;
    private GlobalHotkey? _hotkey;
    private TimeSpan _cpuAtStart;
    /// <summary>
    /// Sensor id of the CPU temperature, resolved on the first tick that finds one and cleared by
    /// Start for each run.
    /// </summary>
    private string? _cpuTempId;
    private bool _targetGone;
    private double? _lastScore;
    private double? _lastDown;
    private bool _hotkeyOk = true;
    /// <summary>
    /// Elapsed milliseconds of the previous tick, used as the time span for the stress score.
    /// </summary>
    private long _prevT;

    /// <summary>
    /// Id van een klaar resultaat dat niet naar de UI kon. Volgende PostState
    /// stuurt hem opnieuw; een enkel veld, geen queue.
    /// </summary>
    private volatile string? _undeliveredDoneId;

    /// <summary>
    /// Waar tijdens het afronden: de opname is dan al losgekoppeld, maar het
    /// bewaren loopt nog.
    /// </summary>
    private volatile bool _finishing;

    public Action<string, string>? Notify { get; set; }

    public Action<string>? Tooltip { get; set; }

    public DiagnosisService(
        DiagnosisStore store, Func<AppSettings> settings,
        NetworkSource network, ProcessSampler processes,
        Func<bool> etwRunning, Func<IReadOnlyList<SensorReading>> latest,
        Bridge bridge, ActivityLog activity, FileLog log,
        Dispatcher dispatcher, TimeProvider time, Action fastTickChanged)
    {
        _store = store;
        _settings = settings;
        _network = network;
        _processes = processes;
        _etwRunning = etwRunning;
        _latest = latest;
        _bridge = bridge;
        _activity = activity;
        _log = log;
        _dispatcher = dispatcher;
        _time = time;
        _fastTickChanged = fastTickChanged;
    }

    public bool IsRunning
    {
        get
        {
            // Read under _gate so a caller never sees a half-started or half-detached run.
            lock (_gate) return _rec != null;
        }
    }

    /// <summary>Bezig of nog aan het afronden; WaitIdle wacht hierop.</summary>
    public bool IsBusy => IsRunning || _finishing;

    /// <summary>
    /// Blokkeert tot er geen diagnose meer loopt of afrondt, of tot de timeout verstreken is.
    /// </summary>
    public void WaitIdle(TimeSpan timeout)
    {
        // Polls every 50 ms against the wall clock; it returns as soon as IsBusy is false, and
        // with a zero timeout it returns at once.
        var stop = DateTime.UtcNow + timeout;
        while (IsBusy && DateTime.UtcNow < stop) Thread.Sleep(50);
    }

    public string Start(DiagnosisConfig config)
    {
        lock (_gate)
        {
            // _finishing is checked as well, because while a run is being saved _rec is already
            // null, so checking _rec alone would let a second run start during the save.
            if (_rec != null || _finishing) throw new InvalidOperationException(Texts.T("diag.alreadyRunning"));
            // A program complaint needs a target program to sample.
            if (config.Complaint == Complaint.Program && config.Target == null) throw new ArgumentException(Texts.T("diag.chooseProgram"));

            var hasTemp = HasCpuTemp();
            var maxDur = StressMath.MaxDurationS(config.Load, hasTemp);
            // Explicit durations are clamped, so 5 becomes 10 and anything above maxDur becomes
            // maxDur. A missing duration becomes maxDur when there is a load, and stays null
            // without one, so OnTick falls back to 1800 s.
            config = config with
            {
                // Los idle-meten meet gewoon de stand zolang jij niets doet; max 30 min.
                DurationS = config.DurationS is { } d ? Math.Clamp(d, 10, maxDur) : (config.Load == LoadKind.None ? null : maxDur),
                Name = string.IsNullOrWhiteSpace(config.Name) ? Texts.T("diag.defaultName", _time.GetLocalNow().ToString("dd-MM HH:mm")) : config.Name.Trim(),
                Note = config.Note?.Trim() ?? "",
            };

            // One timestamp feeds both the store id and the recorder's start time, so the two
            // always agree.
            var now = _time.GetLocalNow();
            _id = _store.NewId(now);
            // Copied into a local so the append callback keeps writing to this run's partial entry
            // even after Finish clears _id.
            var id = _id;
            // Everything the recorder hands to the callback is appended to the partial entry under
            // id; RecoverInterrupted reads those entries back after a crash.
            _rec = new DiagnosisRecorder(config, now, l => _store.AppendPartial(id, l));
            // Baseline for ElapsedMs; every sample and marker time is measured in milliseconds
            // from here.
            _startTicks = Stopwatch.GetTimestamp();
            // Process CPU time at start, subtracted in FinishCore to compute the app's overhead.
            _cpuAtStart = Process.GetCurrentProcess().TotalProcessorTime;
            // Resets the per-run fields so no abort, score, target flag or cached sensor id
            // carries over from the previous run.
            _stressAbortIndex = null; _stressAbortReason = null; _targetGone = false; _lastScore = null; _lastDown = null; _cpuTempId = null; _prevT = 0;

            // When this yields zero threads, _stress stays null, and OnTick then skips the heat
            // check and the score.
            var threads = StressMath.Threads(config.Load, Environment.ProcessorCount);
            if (threads > 0)
            {
                _stress = new StressRunner();
                _stress.Start(threads);
            }
            // Fast ping stays on for the whole run; FinishCore turns it off again.
            _network.SetFastPing(true);

            // De sneltoets moet op de UI-thread: RegisterHotKey koppelt hem aan die
            // thread, en de berichtenpomp zit op de WPF-dispatcher.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                try { _hotkey = new GlobalHotkey(Mark); _hotkeyOk = _hotkey.Ok; }
                catch (Exception e) { _hotkeyOk = false; _log.Error("Sneltoets registreren mislukt", e); }
            }));

            // Invoked here once the run is active and again in FinishCore once it is detached.
            _fastTickChanged();

            _activity.Add(ActivityKind.Info, Texts.T("diag.started", config.Name));
            _log.Info($"Diagnose {id} gestart ({config.Kind}, {config.Load}, {(config.DurationS is { } s ? s.ToString() : "handmatig")} s)");
            Tooltip?.Invoke(Texts.T("diag.tooltip", "0:00"));
            return id;
        }
    }

    /// <summary>
    /// Takes the lock only to add the marker; the notification and PostState run outside it, so
    /// _gate is not held during callbacks.
    /// </summary>
    public void Mark()
    {
        Marker? m;
        lock (_gate)
        {
            if (_rec == null) return;
            m = _rec.Mark(ElapsedMs());
        }
        Notify?.Invoke(Texts.T("diag.markerSet"), Texts.T("diag.markerText", m.Index, RuleEngine.Clock(m.T)));
        PostState();
    }

    /// <summary>Aangeroepen door het gedeelde ticken, op de thread die de tick opwekt.</summary>
    public void OnTick(IReadOnlyList<SensorReading> readings, IReadOnlyList<AdapterInfo> adapters, ProcessTops tops)
    {
        // Whether to stop is decided inside the lock, but Finish is called after it, because
        // Finish takes _gate itself and saves outside it.
        var stopNow = false;
        DiagnosisStatus statusAtStop = DiagnosisStatus.Completed;
        lock (_gate)
        {
            if (_rec == null) return;
            var t = ElapsedMs();

            var (rtt, loss) = _network.DiagnosticPing;
            // Throughput is summed over all adapters, so an empty adapter list gives 0 down and 0
            // up.
            var net = new NetSample(adapters.Sum(a => a.DownBps), adapters.Sum(a => a.UpBps), rtt, loss);
            _lastDown = net.DownBps;
            // Only the five processes with the highest CPU are stored with each sample.
            var topList = tops.ByCpu.Take(5).Select(p => new TopProc(p.Pid, p.Name, p.CpuPercent, p.RamBytes)).ToList();
            TargetSample? target = _rec.Config.Target is { } tg ? _processes.SampleTarget(tg) : null;
            // Checked against the count from before this sample is added, so a target missing on
            // the very first tick does not set the flag; once set, it stays set for the rest of
            // the run.
            if (_rec.Config.Target != null && target == null && _rec.SampleCount > 0) _targetGone = true;
            // Units done by the stress threads since the previous take; they are passed to the
            // sample only while a stress load exists.
            var units = _stress?.TakeUnits();
            _rec.AddSample(t, readings, net, topList, target, _stress != null ? units : null);

            // The heat limit is checked at most once per run. Crossing it stops the load and
            // records the index of the sample just added, which is SampleCount - 1 after
            // AddSample.
            if (_stress != null && _stressAbortIndex == null && CpuTemp(readings) is { } temp
                && temp >= StressMath.SafetyLimitC(_settings().CpuTempWarnC))
            {
                _stress.Stop();
                _stressAbortIndex = _rec.SampleCount - 1;
                _stressAbortReason = Texts.T("diag.stressAbort", temp, StressMath.SafetyLimitC(_settings().CpuTempWarnC));
                _activity.Add(ActivityKind.Warning, _stressAbortReason);
            }

            // Per diagnose tussen twee ticks gemeten
            if (_stress != null && units is { } u)
            {
                // Score is units per second over the tick gap: 4000 units in 500 ms gives 8000. It
                // is skipped for the first five samples and after a heat abort, and t > _prevT
                // rules out a zero or negative gap.
                if (t > _prevT && _rec.SampleCount > 5 && _stressAbortIndex == null)
                    _lastScore = Math.Round(u * 1000d / (t - _prevT));
            }
            // Updated on every tick, including ticks that produce no score, so the next gap is
            // always measured from the latest tick.
            _prevT = t;

            // Runs without a duration end at 1800 s.
            var limit = _rec.Config.DurationS ?? 1800;
            // Stops half a second early so a tick that lands just short of the limit ends the run;
            // with a 60 s limit, any tick at 59 500 ms or later stops it. A run whose stress load
            // was cut off for heat is saved as StressAborted, not Completed.
            if (t >= limit * 1000 - 500) { stopNow = true; statusAtStop = _stressAbortIndex != null ? DiagnosisStatus.StressAborted : DiagnosisStatus.Completed; }
            // The tooltip shows the elapsed run time in clock form.
            Tooltip?.Invoke(Texts.T("diag.tooltip", RuleEngine.Clock(t)));
        }
        // State is posted before Finish, so the UI sees the last running values before Finish
        // posts Running = false.
        PostState();
        if (stopNow) Finish(statusAtStop);
    }

    /// <param name="status">null = afgebroken, niets bewaren</param>
    private void Finish(DiagnosisStatus? status)
    {
        // Copies the run fields and clears them under the lock, so a second Finish returns at the
        // null check; the finally resets _finishing even if FinishCore throws.
        DiagnosisRecorder rec; string id; StressRunner? stress; int? abortIndex; string? abortReason; TimeSpan cpuAtStart;
        lock (_gate)
        {
            if (_rec == null) return;
            rec = _rec; id = _id!; stress = _stress;
            abortIndex = _stressAbortIndex; abortReason = _stressAbortReason; cpuAtStart = _cpuAtStart;
            _rec = null; _stress = null; _id = null;
            _finishing = true;
        }
        try { FinishCore(status, rec, id, stress, abortIndex, abortReason, cpuAtStart); }
        finally { _finishing = false; }
    }

    /// <summary>
    /// Runs outside _gate with its own copies of the run fields, so ticks and state requests are
    /// not blocked while the record is built and saved.
    /// </summary>
    private void FinishCore(DiagnosisStatus? status, DiagnosisRecorder rec, string id,
        StressRunner? stress, int? abortIndex, string? abortReason, TimeSpan cpuAtStart)
    {
        stress?.Stop();
        _network.SetFastPing(false);
        // The hotkey is disposed through the dispatcher because it was registered there in Start.
        var hotkey = _hotkey; _hotkey = null;
        _dispatcher.BeginInvoke(new Action(() => hotkey?.Dispose()));
        _fastTickChanged();
        Tooltip?.Invoke("PC Hub");

        // A null status is a cancel: the partial entry is deleted and nothing is saved.
        if (status == null)
        {
            _store.DeletePartial(id);
            _activity.Add(ActivityKind.Info, Texts.T("diag.cancelled"));
            _bridge.Post("diagnosisState", new { Running = false });
            return;
        }

        try
        {
            var (meta, samples) = rec.Snapshot();
            var dur = DetailsBuilder.ActualSeconds(samples);
            double? overhead = null;
            // overhead ten opzichte van de echte duur
            if (dur > 0)
            {
                var cpu = (Process.GetCurrentProcess().TotalProcessorTime - cpuAtStart).TotalSeconds;
                var stresser = stress?.CpuTime.TotalSeconds ?? 0;
                overhead = Math.Max(0, (cpu - stresser) / (dur * Environment.ProcessorCount) * 100d);
            }
            var record = Build(id, rec.Config, rec.StartedAt, status.Value, meta, samples, rec.Markers,
                stress?.ThreadCount ?? 0, abortIndex, abortReason, overhead);
            _store.Save(record);
            _activity.Add(ActivityKind.Info, Texts.T("diag.finished", record.Conclusion));
            _log.Info($"Diagnose {id} afgerond: {record.Details.Line}");
            Notify?.Invoke(Texts.T("diag.doneTitle"), record.Conclusion);
            _bridge.Post("diagnosisState", new { Running = false });
            // Kan de bridge nu niet versturen, dan onthouden voor de volgende PostState.
            if (_bridge.CanSend) _bridge.Post("diagnosisDone", new { Id = id });
            else _undeliveredDoneId = id;
        }
        catch (Exception ex)
        {
            _log.Error($"Diagnose {id} afronden mislukt", ex);
            _bridge.Post("error", new { Message = Texts.T("diag.saveFailed") });
        }
    }

    /// <summary>
    /// Shared by FinishCore and RecoverInterrupted; the temperature thresholds are read from the
    /// current settings at save time, not at run start.
    /// </summary>
    private DiagnosisRecord Build(string id, DiagnosisConfig config, DateTimeOffset startedAt, DiagnosisStatus status,
        IReadOnlyList<SensorMeta> sensors, IReadOnlyList<Sample> samples, IReadOnlyList<Marker> markers,
        int threads, int? abortIndex, string? abortReason, double? overhead)
    {
        var settings = _settings();
        var thresholds = new RuleThresholds(settings.CpuTempWarnC, settings.GpuTempWarnC);
        var (findings, conclusion) = RuleEngine.Evaluate(config, sensors, samples, markers, thresholds, Environment.ProcessorCount);
        // Runs without a load get no stress result at all.
        var stress = config.Load == LoadKind.None ? null
            : StressMath.Result(config.Load, threads, sensors, samples, settings.CpuTempWarnC, abortIndex, abortReason);
        var stats = SummaryCalculator.Calculate(sensors, samples, thresholds, stress);
        var details = DetailsBuilder.Build(config, status, sensors, samples, EnvironmentProbe.Read(_etwRunning()), EnvironmentProbe.Pc(_latest()), overhead);
        // The end time is the start plus the last sample's offset; with no samples it equals the
        // start.
        var ended = startedAt.AddMilliseconds(samples.Count == 0 ? 0 : samples[^1].T);
        return new DiagnosisRecord(1, id, config, startedAt, ended, status, sensors, samples, markers, findings, conclusion, stats, details, stress);
    }

    /// <summary>Na een crash: bewaar wat er staat, als onderbroken.</summary>
    public IReadOnlyList<string> RecoverInterrupted()
    {
        // Each partial entry is handled on its own. A failure is logged and skipped, so the
        // returned list holds only the ids that were saved.
        var done = new List<string>();
        foreach (var p in _store.ReadPartials())
        {
            try
            {
                // Thread count is derived from the config and this machine's processor count; the
                // abort data and overhead are passed as null.
                var record = Build(p.Id, p.Config, p.StartedAt, DiagnosisStatus.Interrupted, p.Sensors, p.Samples, p.Markers,
                    StressMath.Threads(p.Config.Load, Environment.ProcessorCount), null, null, null);
                _store.Save(record);
                done.Add(p.Id);
                _activity.Add(ActivityKind.Warning, Texts.T("diag.recovered", p.Config.Name));
            }
            catch (Exception e) { _log.Error($"Herstel van diagnose {p.Id} mislukt", e); }
        }
        return done;
    }

    /// <summary>
    /// Returns true for the message types handled here and false for any other, so the caller can
    /// route those elsewhere.
    /// </summary>
    public bool Handle(BridgeEnvelope msg)
    {
        var opt = BridgeProtocol.Options;
        switch (msg.Type)
        {
            case "diagnosisStart":
                try
                {
                    var cfg = JsonSerializer.Deserialize<DiagnosisConfig>(msg.Payload.GetProperty("config"), opt)!;
                    Start(cfg);
                    PostState();
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or System.Text.Json.JsonException)
                {
                    _bridge.Post("error", new { Message = e.Message });
                }
                return true;

            case "diagnosisMark":
                Mark(); return true;

            case "diagnosisStop":
            {
                var save = msg.Payload.GetProperty("save").GetBoolean();
                Stop(save, false);
                return true;
            }

            case "diagnosisList":
                _bridge.Post("diagnosisList", new { Items = _store.List() });
                return true;

            case "diagnosisGet":
            {
                var id = msg.Payload.GetProperty("id").GetString()!;
                var r = _store.Get(id);
                if (r == null) _bridge.Post("error", new { Message = Texts.T("diag.gone") });
                else _bridge.Post("diagnosisDetail", new { Record = r });
                return true;
            }

            case "diagnosisUpdate":
            {
                var id = msg.Payload.GetProperty("id").GetString()!;
                // A null name or note is stored as an empty string.
                _store.Update(id, msg.Payload.GetProperty("name").GetString() ?? "", msg.Payload.GetProperty("note").GetString() ?? "");
                _bridge.Post("diagnosisDetail", new { Record = _store.Get(id) });
                _bridge.Post("diagnosisList", new { Items = _store.List() });
                return true;
            }

            case "diagnosisDelete":
                _store.Delete(msg.Payload.GetProperty("id").GetString()!);
                _bridge.Post("diagnosisList", new { Items = _store.List() });
                return true;

            case "diagnosisCompare":
            {
                var a = _store.Get(msg.Payload.GetProperty("a").GetString()!);
                var b = _store.Get(msg.Payload.GetProperty("b").GetString()!);
                if (a == null || b == null) { _bridge.Post("error", new { Message = Texts.T("diag.oneGone") }); return true; }
                _bridge.Post("diagnosisComparison", new { Result = Comparison.Compare(a, b) });
                return true;
            }

            case "diagnosisExport":
            {
                var r = _store.Get(msg.Payload.GetProperty("id").GetString()!);
                // An unknown id is silently ignored, with no error message posted.
                if (r == null) return true;
                var (html, csv) = ReportExporter.Write(r, _store.ExportsDir);
                // The UI receives the HTML report text and the CSV path, and the exports folder is
                // then opened.
                _bridge.Post("diagnosisExported", new { Text = html, Path = csv });
                OpenFolder(_store.ExportsDir);
                return true;
            }

            case "processList":
                _bridge.Post("processList", new
                {
                    Items = _processes.ListForPicker().Where(p => p.Name != OwnName)
                        .Select(p => new { p.Pid, p.Name, p.StartUnixMs, p.CpuPercent, p.HasWindow })
                });
                return true;

            case "openDiagnosesFolder":
                OpenFolder(_store.Dir);
                return true;

            case "diagnosisCapabilities":
                PostCapabilities();
                return true;

            default:
                return false;
        }
    }

    public void PostCapabilities()
    {
        // Both maximum durations depend on whether a CPU temperature sensor exists, so the UI can
        // show the same limits that Start applies.
        var hasTemp = HasCpuTemp();
        _bridge.Post("diagnosisCapabilities", new
        {
            Elevated = Environment.IsPrivilegedProcess,
            HasCpuTemp = hasTemp,
            MaxIdleS = StressMath.MaxDurationS(LoadKind.None, hasTemp),
            MaxStressS = StressMath.MaxDurationS(LoadKind.CpuFull, hasTemp),
            OnBattery = EnvironmentProbe.OnBattery(),
        });
    }

    /// <summary>
    /// The message is built under _gate and posted after the lock is released.
    /// </summary>
    public void PostState()
    {
        object msg;
        lock (_gate)
        {
            if (_rec == null) msg = new { Running = false };
            else
            {
                var t = ElapsedMs();
                var latest = _latest();
                var roles = SensorRoles.Resolve(latest.Select(SensorMeta.From).ToList());
                // Returns null for a missing role or for an index past the current readings count.
                double? R(int? i) => i is { } v && v < latest.Count ? latest[v].Value : null;
                var primaryGpu = roles.Gpus.FirstOrDefault(g => g.HardwareId == roles.PrimaryGpuId);
                // The CPU clock is the average of the non-null clock readings; when there are
                // none, it is null.
                var clocks = roles.CpuClocks.Select(i => latest[i].Value).Where(v => v is not null).Select(v => v!.Value).ToList();
                var pingMs = _network.DiagnosticPing.LastMs;
                TargetSample? target = _rec.Config.Target is { } tg ? _processes.SampleTarget(tg) : null;
                // Remaining time is clamped at 0, so a limit of 60 s at t = 45 500 ms gives 14.5
                // s, and runs without a limit report null.
                var remaining = _rec.Config.DurationS is { } lim ? Math.Max(0, lim - t / 1000d) : (double?)null;
                // Disk names are passed through HardwareNames.Unique before ToDictionary, which
                // would throw on duplicate keys.
                msg = new
                {
                    Running = true, Id = _id, _rec.Config, ElapsedS = t / 1000d, RemainingS = remaining, _rec.Markers,
                    Score = _lastScore, StressAbortReason = _stressAbortReason,
                    TargetGone = _targetGone, HotkeyOk = _hotkeyOk,
                    Live = new
                    {
                        T = t, CpuTotal = R(roles.CpuTotal), CpuCoreMax = R(roles.CpuCoreMax), CpuTemp = R(roles.CpuTemp),
                        CpuClock = clocks.Count == 0 ? (double?)null : clocks.Average(),
                        GpuLoad = R(primaryGpu?.Load), GpuTemp = R(primaryGpu?.Temp), RamLoad = R(roles.RamLoad),
                        Disks = roles.Disks.Zip(HardwareNames.Unique(roles.Disks.Select(d => (d.HardwareId, d.HardwareName)).ToList()))
                            .ToDictionary(x => x.Second, x => R(x.First.Activity)),
                        DownBps = _lastDown, PingMs = pingMs,
                        Target = target,
                    },
                };
            }
        }
        _bridge.Post("diagnosisState", msg);
        // Kan de bridge weer versturen: het onthouden resultaat alsnog.
        var pending = _undeliveredDoneId;
        // The pending id is resent only when no run is active, and the field is cleared before
        // posting so it is sent once.
        if (pending != null && _bridge.CanSend && !IsRunning)
        {
            _undeliveredDoneId = null;
            _bridge.Post("diagnosisDone", new { Id = pending });
        }
    }

    /// <summary>
    /// Uses the monotonic stopwatch, so wall clock changes do not affect sample times; fractions
    /// are truncated to whole milliseconds.
    /// </summary>
    private long ElapsedMs() => (long)Stopwatch.GetElapsedTime(_startTicks).TotalMilliseconds;

    private double? CpuTemp(IReadOnlyList<SensorReading> readings)
    {
        // When no CPU temperature role resolves, this returns null and tries again on the next
        // tick. Once an id is cached, a sensor that later disappears also yields null.
        if (_cpuTempId == null)
        {
            if (SensorRoles.Resolve(readings.Select(SensorMeta.From).ToList()).CpuTemp is not { } i) return null;
            _cpuTempId = readings[i].Id;
        }
        return readings.FirstOrDefault(r => r.Id == _cpuTempId)?.Value;
    }

    private static void OpenFolder(string path)
    {
        // The folder is created first so Explorer always gets an existing path, and the path is
        // quoted so spaces survive.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    }
}
