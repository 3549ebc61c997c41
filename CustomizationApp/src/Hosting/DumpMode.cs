/*
 * Four static diagnostic entry points each write a plain-text report into the logs folder. Run
 * builds the same live monitors the app uses, samples them for about three seconds and reports
 * sensors, network, top CPU processes and the errors the monitors reported. SettingsDump lists
 * system settings section by section. DiagnoseSmoke and DiagnoseRecoverCheck start a full AppHost,
 * then read its results back through a DiagnosisStore on the "diagnoses" folder under paths.Root.
 */
using System.Text;
using System.Windows.Threading;
using CustomizationApp.Core.Network;
using CustomizationApp.Core.Processes;
using CustomizationApp.Core.Sensors;
using CustomizationApp.Core.Settings;
using CustomizationApp.Core.Storage;
using CustomizationApp.Core.SystemSettings;
using CustomizationApp.Sources;
using CustomizationApp.SystemSettings;

namespace CustomizationApp.Hosting;

// One-shot measurements written to a text file, for checks the in-tool view can't show at a glance.
// Every value the dump prints comes from the same Core, Sources and SystemSettings code the running
// app uses, so there's no second implementation to keep in step with.
public static class DumpMode
{
    /// <summary>
    /// Returns the path of the written dump. Monitor failures are not thrown; the ETW and sensor
    /// callbacks append them to errors, which is printed last.
    /// </summary>
    public static string Run(AppPaths paths)
    {
        paths.EnsureCreated();
        TimeProvider clock = TimeProvider.System;
        AppSettings settings = new();

        // Shared by the ETW and sensor-hub callbacks; it is printed as "geen" when nothing was
        // appended.
        StringBuilder errors = new();
        ProcessNetworkAggregator net = new(clock);
        using EtwNetworkMonitor etw = new(net, ex => errors.AppendLine($"ETW: {ex.Message}"));
        using SensorHub hub = new([new LhmSensorSource(), new PerfCounterSource()], clock, (name, ex) => errors.AppendLine($"{name}: {ex.Message}"));
        using NetworkSource netSource = new(new NetworkUsageStore(paths.NetworkUsageFile, clock), () => settings, clock);
        using WifiReader wifi = new(() => true);
        using PublicIpService publicIp = new(() => settings);

        // One Sample runs before the loop and one in each pass, but tops keeps only the last
        // result. adapters stays empty until the first pass.
        ProcessSampler sampler = new(new GpuEngineSampler(), net, clock);
        IReadOnlyList<AdapterInfo> adapters = [];
        ProcessTops tops = sampler.Sample();
        // Three passes one second apart, so the dump takes roughly three seconds before anything
        // is written.
        for (int i = 0; i < 3; i++)
        {
            hub.Tick();
            adapters = netSource.SampleAdapters();
            tops = sampler.Sample();
            Thread.Sleep(1000);
        }
        // One more tick after the final sleep, so hub.Latest holds readings taken a second after
        // the last pass rather than before it.
        hub.Tick();

        StringBuilder sb = new();
        // elevated shows whether the process runs with admin rights, and etw whether the ETW
        // monitor is running.
        sb.AppendLine($"Dump {DateTime.Now:yyyy-MM-dd HH:mm:ss}  elevated={Environment.IsPrivilegedProcess}  etw={etw.IsRunning}");

        sb.AppendLine($"Sensoren: {hub.Latest.Count}");
        // GroupBy keeps the order in which each category first appears. In each line the Id is
        // left-aligned in 60 columns, the value is right-aligned in 10, and a null value prints a
        // dash.
        foreach (IGrouping<SensorCategory, SensorReading> cat in hub.Latest.GroupBy(r => r.Category))
        {
            sb.AppendLine($"== {cat.Key} ({cat.Count()})");
            foreach (SensorReading r in cat)
                sb.AppendLine($"  {r.Id,-60} {r.Value?.ToString("0.##") ?? "—",10} {r.Unit}   [{r.HardwareName}]");
        }

        sb.AppendLine("== Netwerk");
        foreach (AdapterInfo a in adapters)
            sb.AppendLine($"  {a.Name} ({a.Type}) ↓{a.DownBps:0} B/s ↑{a.UpBps:0} B/s  {string.Join(", ", a.LocalIps)}");
        // Ping values are whatever netSource holds after the three sampling passes.
        PingInfo ping = netSource.Ping;
        sb.AppendLine($"  ping {ping.Target}: last={ping.LastMs} avg={ping.AverageMs} jitter={ping.JitterMs} loss={ping.LossPercent}%");
        sb.AppendLine($"  wifi: {wifi.State} {wifi.Current}");
        // Only whether an address was fetched is written, never the address itself.
        sb.AppendLine($"  publiek IP: {(publicIp.Current is null ? "—" : "opgehaald")}");
        sb.AppendLine($"  verbruik: {netSource.Usage}");

        sb.AppendLine("== Top 5 CPU");
        // RamBytes is divided by 1024 * 1024 to show MB; for example, 2,097,152 bytes prints as 2
        // MB.
        foreach (ProcessRow r in tops.ByCpu.Take(5))
            sb.AppendLine($"  {r.Name} ({r.Pid}) cpu={r.CpuPercent:0.0}% ram={r.RamBytes / (1024 * 1024)} MB gpu={r.GpuPercent:0.0}%");

        sb.AppendLine("== Fouten");
        // AppendLine already ends each error with a line break; the "geen" line supplies its own
        // "\n".
        sb.Append(errors.Length == 0 ? "  geen\n" : errors.ToString());

        // The fixed file name means each run overwrites the previous dump.
        string path = Path.Combine(paths.LogsDir, "dump.txt");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Lists power plans, displays, audio devices, microphones and two Windows tweaks into
    /// settings-dump.txt. Each section is independent, so one failing service does not hide the
    /// others.
    /// </summary>
    public static void SettingsDump(AppPaths paths)
    {
        StringBuilder sb = new($"Instellingen {DateTime.Now:yyyy-MM-dd HH:mm:ss}  admin={Environment.IsPrivilegedProcess}\n");
        // Section writes the header first, then runs the body. An exception becomes a FOUT line
        // under that header, and lines the body wrote before the failure stay in the output.
        void Section(string name, Action body)
        {
            sb.AppendLine($"== {name}");
            try { body(); }
            catch (Exception ex) { sb.AppendLine($"  FOUT: {ex.GetType().Name}: {ex.Message}"); }
        }

        Section("Energieplannen", () =>
        {
            foreach (PowerPlan p in PowerPlanService.List())
                sb.AppendLine($"  {(p.Active ? "*" : " ")} {p.Name}  {p.Id}");
        });
        Section("Beeld", () =>
        {
            // The Hz list comes from DisplayModes.RatesFor, filtered to the monitor's current
            // width and height.
            foreach (MonitorInfo m in DisplayService.List())
                sb.AppendLine($"  {m.Name} ({m.DeviceName}){(m.Primary ? " primair" : "")}: {m.Current.Width}x{m.Current.Height}@{m.Current.Hz}  modi={m.Modes.Count}  HDR ondersteund={m.HdrSupported} aan={m.HdrOn}  Hz bij huidige resolutie: {string.Join("/", CustomizationApp.Core.SystemSettings.DisplayModes.RatesFor(m.Modes, m.Current.Width, m.Current.Height))}");
        });
        Section("Geluid", () =>
        {
            foreach (AudioDevice d in AudioService.List())
                sb.AppendLine($"  {(d.IsDefault ? "*" : " ")} {d.Name}  volume={d.Volume} gedempt={d.Muted}");
        });
        Section("Microfoons", () =>
        {
            foreach (AudioDevice d in AudioService.Microphones())
                sb.AppendLine($"  {(d.IsDefault ? "*" : " ")} {d.Name}  volume={d.Volume} gedempt={d.Muted}");
        });
        Section("Windows", () =>
        {
            sb.AppendLine($"  Game Mode={WindowsTweaksService.GameMode}  Muisversnelling={WindowsTweaksService.MouseAccel}");
        });

        // The logs folder is created only just before writing, after all services have been
        // queried.
        paths.EnsureCreated();
        File.WriteAllText(Path.Combine(paths.LogsDir, "settings-dump.txt"), sb.ToString(), Encoding.UTF8);
    }

    // Smoke mode for the diagnose feature: starts one load measurement without a screen, sets two
    // markers, waits for it to finish and writes the stored record out, so the full
    // measure -> analyse -> save path runs without a click.
    public static void DiagnoseSmoke(AppPaths paths, int seconds, Dispatcher dispatcher)
    {
        using AppHost host = new(paths, dispatcher);
        // Polls every 100 ms for up to 30 seconds until the host reports sensors. If none appear
        // by then it carries on, and the measurement runs without them.
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (host.SensorCount == 0 && DateTime.UtcNow < deadline) Thread.Sleep(100);
        Thread.Sleep(1500);

        // A Compare diagnosis with full CPU load for the given number of seconds, using a fixed
        // label and note so smoke runs are recognisable.
        CustomizationApp.Core.Diagnostics.DiagnosisConfig config = new(
            CustomizationApp.Core.Diagnostics.DiagnosisKind.Compare, null, null,
            CustomizationApp.Core.Diagnostics.LoadKind.CpuFull, seconds,
            "Rooktest", "automatisch");

        // The returned id is the key used later to fetch the saved record.
        string id = host.Diagnosis.Start(config);
        // Two markers, a few seconds apart.
        Thread.Sleep(4000); host.Diagnosis.Mark();
        Thread.Sleep(3000); host.Diagnosis.Mark();

        // The wait budget counts from here: with seconds = 60 it stops polling after at most 80 s,
        // checking every 250 ms.
        DateTime stop = DateTime.UtcNow.AddSeconds(seconds + 20);
        while (host.Diagnosis.IsBusy && DateTime.UtcNow < stop) Thread.Sleep(250);

        // This separate store instance reads what the host saved in the same folder.
        CustomizationApp.Core.Diagnostics.DiagnosisStore store = new(Path.Combine(paths.Root, "diagnoses"), TimeProvider.System);
        CustomizationApp.Core.Diagnostics.DiagnosisRecord? record = store.Get(id);
        StringBuilder sb = new();
        sb.AppendLine($"Rooktest {DateTime.Now:yyyy-MM-dd HH:mm:ss}  admin={Environment.IsPrivilegedProcess}");
        // If no record is found, the report gives the id and whether the diagnosis is still
        // running, to tell a timeout from a missing save.
        if (record is null) sb.AppendLine($"GEEN meting gevonden voor {id} (nog bezig: {host.Diagnosis.IsRunning})");
        else
        {
            sb.AppendLine($"id: {record.Id}  bestand: {Path.Combine(store.Dir, record.Id + ".json")}");
            sb.AppendLine($"details: {record.Details.Line}");
            sb.AppendLine($"conclusie: {record.Conclusion}");
            sb.AppendLine($"markeringen: {record.Markers.Count}  sensoren: {record.Sensors.Count}");
            // Stress can be null, and the null-conditional then leaves those fields empty.
            sb.AppendLine($"score: {record.Stress?.Score:0}  threads: {record.Stress?.Threads}  temp max: {record.Stress?.TempMax}  overhead: {record.Details.OverheadCpuPercent:0.00} %");
            sb.AppendLine($"omgeving: plan={record.Details.Environment.PowerPlan} batterij={record.Details.Environment.OnBattery} pawnio={record.Details.Environment.PawnIo} etw={record.Details.Environment.Etw}");
            sb.AppendLine($"pc: {record.Details.Pc.Cpu} · {record.Details.Pc.Cores}c/{record.Details.Pc.Threads}t · {string.Join(", ", record.Details.Pc.Gpus)} · {record.Details.Pc.RamGb:0.0} GB · {record.Details.Pc.Windows}");
            foreach (CustomizationApp.Core.Diagnostics.Availability a in record.Details.Availability)
                sb.AppendLine($"  beschikbaar {a.Label}: {a.Valid}/{a.Total}");
            foreach (CustomizationApp.Core.Diagnostics.Finding f in record.Findings)
                sb.AppendLine($"  bevinding {f.RuleId} ({f.Severity}{(f.ExpectedByLoad ? ", verwacht" : "")}): {f.Title}");
        }
        Directory.CreateDirectory(paths.LogsDir);
        File.WriteAllText(Path.Combine(paths.LogsDir, "diagnose-smoke.txt"), sb.ToString(), Encoding.UTF8);
    }

    // Counts the unfinished records, opens and closes the host once over the same data folder as a
    // restart would, then reports the interrupted records and what is left over.
    public static void DiagnoseRecoverCheck(AppPaths paths, Dispatcher dispatcher)
    {
        CustomizationApp.Core.Diagnostics.DiagnosisStore store = new(Path.Combine(paths.Root, "diagnoses"), TimeProvider.System);
        // This count is taken before the host opens, so it reflects the state left by the previous
        // run.
        int found = store.ReadPartials().Count;

        // Constructing and disposing the host is the whole step; nothing is done with it in
        // between.
        using (new AppHost(paths, dispatcher))
        {
        }
        StringBuilder sb = new($"Herstelcheck {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {found} onafgemaakte meting(en) gevonden\n");
        // Matches records whose DetailsLine starts with the "status.interrupted" text in any
        // supported language, so records marked under another UI language still count.
        foreach (CustomizationApp.Core.Diagnostics.DiagnosisListItem item in store.List()
                     .Where(i => CustomizationApp.Core.Localization.Languages.Supported.Any(l => i.DetailsLine.StartsWith(CustomizationApp.Core.Localization.Texts.Get("status.interrupted", l)))))
            sb.AppendLine($"  {item.Id}: {item.DetailsLine} · {item.Conclusion}");
        // Counted again after the host has run, to show how many unfinished records remain.
        sb.AppendLine($"  nog over: {store.ReadPartials().Count}");
        Directory.CreateDirectory(paths.LogsDir);
        File.WriteAllText(Path.Combine(paths.LogsDir, "diagnose-recover.txt"), sb.ToString(), Encoding.UTF8);
    }
}
