using System.Text.Json;
using CustomizationApp.Core.Activity;
using CustomizationApp.Core.Bridge;
using CustomizationApp.Core.Localization;
using CustomizationApp.Core.SystemSettings;
using CustomizationApp.Hosting;

namespace CustomizationApp.SystemSettings;

/// <summary>
/// The page's System view: reads the settings, applies changes and guards a new display mode,
/// which stays unsaved for 15 s and goes back unless the user keeps it.
/// </summary>
public sealed class SystemSettingsHandler : IDisposable
{
    private static readonly TimeSpan ConfirmTime = TimeSpan.FromSeconds(15);

    private readonly Bridge _bridge;
    private readonly ActivityLog _activity;
    private readonly FileLog _log;
    private readonly PendingDisplayChanges _pending;
    private readonly ITimer _deadline;
    /// <summary>Display changes come from the page and from the deadline timer; one at a time.</summary>
    private readonly object _displayGate = new();

    public SystemSettingsHandler(Bridge bridge, ActivityLog activity, FileLog log, TimeProvider time)
    {
        _bridge = bridge;
        _activity = activity;
        _log = log;
        _pending = new PendingDisplayChanges(time);
        _deadline = time.CreateTimer(_ => CheckDeadline(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public bool Handle(BridgeEnvelope msg)
    {
        switch (msg.Type)
        {
            case MessageTypes.SystemSettings: PostSettings(); return true;
            case MessageTypes.ApplySetting: Apply(msg.Payload); return true;
            case MessageTypes.DisplayKeep: Keep(); return true;
            case MessageTypes.DisplayRevert: Revert(_pending.TakeAll()); return true;
            default: return false;
        }
    }

    public void PostPending() =>
        _bridge.Post(MessageTypes.DisplayPending, new { pending = _pending.Any, secondsLeft = _pending.SecondsLeft });

    private void PostSettings()
    {
        var errors = new List<string>();
        T? Read<T>(string part, Func<T> read) where T : class
        {
            try { return read(); }
            catch (Exception e)
            {
                _log.Error($"Systeeminstelling '{part}' uitlezen mislukt", e);
                errors.Add(Texts.T("sys.readFailed", Texts.T("sys.part." + part)));
                return null;
            }
        }
        _bridge.Post(MessageTypes.SystemSettings, new
        {
            power = Read("power", PowerPlanService.List),
            display = Read("display", DisplayService.List),
            sound = Read("sound", AudioService.List),
            mics = Read("mics", AudioService.Microphones),
            windows = Read("windows", () => new { gameMode = WindowsTweaksService.GameMode, mouseAccel = WindowsTweaksService.MouseAccel }),
            errors,
        });
    }

    private void Apply(JsonElement p)
    {
        var id = p.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString()! : "";
        bool On() => p.GetProperty("on").GetBoolean();
        try
        {
            switch (p.GetProperty("setting").GetString())
            {
                case "powerPlan":
                    var plan = PowerPlanService.List().FirstOrDefault(x => x.Id == id);
                    if (plan is null) { Fail(Texts.T("sys.deviceGone")); return; }
                    PowerPlanService.Activate(plan.Id);
                    Done("sys.done.powerPlan", plan.Name);
                    break;
                case "ultimatePlan":
                    PowerPlanService.AddUltimate();
                    Done("sys.done.ultimate");
                    break;
                case "display":
                    ApplyDisplay(id, new DisplayMode(p.GetProperty("width").GetInt32(), p.GetProperty("height").GetInt32(), p.GetProperty("hz").GetInt32()));
                    break;
                case "hdr":
                    var on = On();
                    if (DisplayService.List().All(m => m.DeviceName != id)) { Fail(Texts.T("sys.noScreen")); return; }
                    var code = DisplayService.SetHdr(id, on);
                    if (code != 0) Fail(Texts.T(on ? "sys.hdrOnFailed" : "sys.hdrOffFailed", code));
                    else Done(on ? "sys.done.hdrOn" : "sys.done.hdrOff");
                    break;
                case "sound":
                case "mic":
                    var mic = p.GetProperty("setting").GetString() == "mic";
                    var device = (mic ? AudioService.Microphones() : AudioService.List()).FirstOrDefault(d => d.Id == id);
                    if (device is null) { Fail(Texts.T("sys.deviceGone")); return; }
                    AudioService.SetDefault(device.Id);
                    Done(mic ? "sys.done.mic" : "sys.done.sound", device.Name.Length > 0 ? device.Name : Texts.T("sys.otherDevice"));
                    break;
                case "soundMute":
                case "micMute":
                    var capture = p.GetProperty("setting").GetString() == "micMute";
                    var muted = On();
                    // Without an id the default device is meant.
                    var target = id.Length > 0 ? id
                        : (capture ? AudioService.Microphones() : AudioService.List()).FirstOrDefault(d => d.IsDefault)?.Id;
                    if (target is null || !AudioService.SetMute(target, muted)) { Fail(Texts.T("sys.deviceGone")); return; }
                    Done(capture ? (muted ? "sys.done.micMuted" : "sys.done.micUnmuted") : (muted ? "sys.done.soundMuted" : "sys.done.soundUnmuted"));
                    break;
                case "gameMode":
                    var game = On();
                    WindowsTweaksService.GameMode = game;
                    Done(game ? "sys.done.gameModeOn" : "sys.done.gameModeOff");
                    break;
                case "mouseAccel":
                    var accel = On();
                    try { WindowsTweaksService.MouseAccel = accel; }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        _log.Error("Muisversnelling aanpassen mislukt", e);
                        Fail(Texts.T("sys.mouseFailed"));
                        return;
                    }
                    Done(accel ? "sys.done.mouseOn" : "sys.done.mouseOff");
                    break;
                default:
                    _log.Error($"Onbekende systeeminstelling in {p}");
                    break;
            }
        }
        catch (Exception e)
        {
            _log.Error("Systeeminstelling aanpassen mislukt", e);
            Fail(Texts.T("sys.applyFailed"));
        }
    }

    private void ApplyDisplay(string device, DisplayMode mode)
    {
        lock (_displayGate)
        {
            var monitor = DisplayService.List().FirstOrDefault(m => m.DeviceName == device);
            if (monitor is null) { Fail(Texts.T("sys.noScreen")); return; }
            // A second change before confirming still goes back to the mode before the first.
            var original = _pending.OriginalFor(device, monitor.Current);
            var code = DisplayService.Apply(device, mode);
            if (code == DisplayService.DISP_CHANGE_RESTART) { Fail(Texts.T("sys.needsRestart")); return; }
            if (code != DisplayService.DISP_CHANGE_SUCCESSFUL) { Fail(Texts.T("sys.refused", code)); return; }
            _pending.Arm(device, original, ConfirmTime);
        }
        Done("sys.done.display", mode.Width, mode.Height, mode.Hz);
        PostPending();
    }

    private void Keep()
    {
        var failed = false;
        lock (_displayGate)
        {
            var monitors = DisplayService.List();
            foreach (var device in _pending.Keep())
            {
                var monitor = monitors.FirstOrDefault(m => m.DeviceName == device);
                failed |= monitor is null || DisplayService.Save(device, monitor.Current) != DisplayService.DISP_CHANGE_SUCCESSFUL;
            }
        }
        if (failed) Fail(Texts.T("sys.keepFailed"));
        else _activity.Add(ActivityKind.Info, Texts.T("sys.kept"));
        PostPending();
        PostSettings();
    }

    private void Revert(IReadOnlyList<(string Device, DisplayMode Original)> changes)
    {
        if (changes.Count == 0) return;
        lock (_displayGate)
        {
            foreach (var (device, original) in changes)
            {
                var code = DisplayService.Apply(device, original);
                if (code == DisplayService.DISP_CHANGE_SUCCESSFUL)
                {
                    _activity.Add(ActivityKind.Info, Texts.T("sys.reverted", original.Width, original.Height, original.Hz));
                    continue;
                }
                _log.Error($"Beeld {device} terugzetten mislukt (code {code})");
                _activity.Add(ActivityKind.Warning, Texts.T("sys.revertFailedActivity"));
                Fail(Texts.T("sys.revertFailed"));
            }
        }
        PostPending();
        PostSettings();
    }

    /// <summary>Each second: put back what passed its deadline, else update the countdown.</summary>
    private void CheckDeadline()
    {
        try
        {
            var due = _pending.TakeDue();
            if (due.Count > 0) Revert(due);
            else if (_pending.Any) PostPending();
        }
        catch (Exception e)
        {
            _log.Error("Beeld-terugzetcontrole mislukt", e);
        }
    }

    private void Done(string key, params object[] args)
    {
        _activity.Add(ActivityKind.Info, Texts.T(key, args));
        PostSettings();
    }

    /// <summary>Posts the error and the settings as they now are, so a box clicked in vain shows the real state again.</summary>
    private void Fail(string message)
    {
        _bridge.Post(MessageTypes.Error, new { message });
        PostSettings();
    }

    public void Dispose()
    {
        _deadline.Dispose();
        Revert(_pending.TakeAll());
    }
}
