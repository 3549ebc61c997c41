using CustomizationApp.Core.Diagnostics;

namespace CustomizationApp.Diagnostics;

public sealed partial class DiagnosisService
{
    /// <summary>
    /// Ends the running diagnosis: <paramref name="save"/> false throws the run away; closing the
    /// app saves it as interrupted.
    /// </summary>
    public void Stop(bool save, bool appClosing)
    {
        DiagnosisStatus status;
        lock (_gate)
        {
            if (_rec == null) return;
            status = DiagnosisStatusRules.OnStop(_rec.Config.DurationS, _stressAbortIndex != null, appClosing);
        }
        Finish(save ? status : null);
    }

    /// <summary>Whether the sensors give a CPU temperature; without one a load run is kept short.</summary>
    private bool HasCpuTemp() =>
        SensorRoles.Resolve(_latest().Select(SensorMeta.From).ToList()).CpuTemp is not null;
}
