/*
 * Builds a Windows Task Scheduler definition that starts the app when the user logs on, along with
 * the schtasks-style argument lists that register or remove it. CreateArgs expects the path of a
 * file holding the XML from TaskXml. Both argument lists refer to the same fixed task name, so
 * deleting removes exactly the task that was created.
 */
using System.Security;

namespace CustomizationApp.Core.SystemIntegration;

public static class AutostartCommand
{
    public const string TaskName = "CustomizationApp";

    public static string TaskXml(string exePath)
    {
        // The task runs with the highest privileges available to the logged-on user and ignores a
        // new start while an instance is running. It has no time limit and ignores battery state,
        // and the executable receives --autostart. The path is XML-escaped, so characters such as
        // ampersands keep the document valid.
        return $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Description>Start Customization App bij aanmelden.</Description>
              </RegistrationInfo>
              <Triggers>
                <LogonTrigger>
                  <Enabled>true</Enabled>
                </LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>false</StartWhenAvailable>
                <Enabled>true</Enabled>
                <Priority>7</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{SecurityElement.Escape(exePath)}</Command>
                  <Arguments>--autostart</Arguments>
                </Exec>
              </Actions>
            </Task>
            """;
    }

    /// <summary>
    /// /F replaces an existing task with the same name instead of failing.
    /// </summary>
    public static string[] CreateArgs(string xmlPath) =>
        ["/Create", "/TN", TaskName, "/XML", xmlPath, "/F"];

    public static string[] DeleteArgs() =>
        ["/Delete", "/TN", TaskName, "/F"];
}
