/*
 * Defines the string names of the messages exchanged over the WebView bridge as constants grouped
 * by area, and exposes all of them through All. All is built once, when the type initializes, by
 * reflecting over the class's public const string fields. A new const added here therefore appears
 * in All without editing any list.
 */
using System.Collections.Generic;
using System.Linq;

namespace CustomizationApp.Core.Bridge;

/// Alle Nachrichtentypen des WebView-Vertrags.
public static class MessageTypes
{
    /// <summary>
    /// These values are the names sent over the bridge, so renaming one changes the contract with
    /// the frontend. All does not remove duplicates, so two constants with the same value would
    /// appear twice.
    /// </summary>
    public const string Sensors = "sensors";
    public const string History = "history";
    public const string Processes = "processes";
    public const string Network = "network";
    public const string Activity = "activity";
    public const string Settings = "settings";
    public const string SnapshotSaved = "snapshotSaved";
    public const string Error = "error";
    public const string Resumed = "resumed";

    // Frontend -> Native
    public const string Ready = "ready";
    public const string GetHistory = "getHistory";
    public const string KillProcess = "killProcess";
    public const string SaveSnapshot = "saveSnapshot";
    public const string UpdateSettings = "updateSettings";
    public const string OpenSnapshotsFolder = "openSnapshotsFolder";

    // Diagnose
    public const string DiagnosisStart = "diagnosisStart";
    public const string DiagnosisMark = "diagnosisMark";
    public const string DiagnosisStop = "diagnosisStop";
    public const string DiagnosisList = "diagnosisList";
    public const string DiagnosisGet = "diagnosisGet";
    public const string DiagnosisUpdate = "diagnosisUpdate";
    public const string DiagnosisDelete = "diagnosisDelete";
    public const string DiagnosisCompare = "diagnosisCompare";
    public const string DiagnosisExport = "diagnosisExport";
    public const string ProcessList = "processList";
    public const string OpenDiagnosesFolder = "openDiagnosesFolder";
    public const string DiagnosisCapabilities = "diagnosisCapabilities";
    public const string DiagnosisState = "diagnosisState";
    public const string DiagnosisDetail = "diagnosisDetail";
    public const string DiagnosisComparison = "diagnosisComparison";
    public const string DiagnosisDone = "diagnosisDone";
    public const string DiagnosisExported = "diagnosisExported";

    // Systemeinstellungen und Anzeige
    public const string SystemSettings = "systemSettings";
    public const string ApplySetting = "applySetting";
    public const string DisplayKeep = "displayKeep";
    public const string DisplayRevert = "displayRevert";
    public const string DisplayPending = "displayPending";

    // Updates
    public const string UpdateStatus = "updateStatus";
    public const string UpdateCheck = "updateCheck";
    public const string UpdateInstall = "updateInstall";

    /// <summary>
    /// IsLiteral keeps only const fields and the type check keeps only strings, so a static
    /// readonly field or a non-string const would be left out. GetRawConstantValue reads each
    /// compile-time value. The order follows what reflection returns.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        typeof(MessageTypes).GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!).ToList();
}
