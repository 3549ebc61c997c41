using System.Text;
using CustomizationApp.Core.SystemIntegration;

namespace CustomizationApp.SystemSettings;

/// <summary>
/// Start with Windows through a scheduled logon task, so the app can start elevated without a UAC
/// prompt at every logon.
/// </summary>
public static class AutostartService
{
    /// <summary>Registers or removes the task; throws when schtasks fails.</summary>
    public static void Set(bool enabled)
    {
        if (!enabled)
        {
            ProcessRunner.RunChecked("schtasks.exe", AutostartCommand.DeleteArgs());
            return;
        }
        var xml = Path.Combine(Path.GetTempPath(), $"pchub-autostart-{Guid.NewGuid():N}.xml");
        try
        {
            // The task XML declares UTF-16, so it is written in that encoding.
            File.WriteAllText(xml, AutostartCommand.TaskXml(Environment.ProcessPath!), Encoding.Unicode);
            ProcessRunner.RunChecked("schtasks.exe", AutostartCommand.CreateArgs(xml));
        }
        finally
        {
            File.Delete(xml);
        }
    }
}
