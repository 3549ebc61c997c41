using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace CustomizationApp.SystemSettings;

/// <summary>Playback devices and microphones through Core Audio (NAudio's wrappers).</summary>
public static class AudioService
{
    public static IReadOnlyList<AudioDevice> List() => Devices(DataFlow.Render);

    public static IReadOnlyList<AudioDevice> Microphones() => Devices(DataFlow.Capture);

    private static IReadOnlyList<AudioDevice> Devices(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        // Checking first avoids an exception when no default endpoint exists. defaultId then stays
        // null, and no device is marked default.
        if (enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
        {
            using var endpoint = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            defaultId = endpoint.ID;
        }
        // Each device is disposed after reading: its AudioEndpointVolume (which the device keeps
        // and disposes with itself) registers a change callback that only Dispose removes.
        return enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .Select(d =>
            {
                using (d)
                    return new AudioDevice(d.ID, d.FriendlyName, d.ID == defaultId,
                        (int)Math.Round(d.AudioEndpointVolume.MasterVolumeLevelScalar * 100), d.AudioEndpointVolume.Mute);
            })
            .ToList();
    }

    /// <summary>Makes the device the default for every role, as the Sound settings page does.</summary>
    public static void SetDefault(string id)
    {
        var config = (IPolicyConfig)new PolicyConfigClient();
        try
        {
            foreach (var role in new[] { ERole.Console, ERole.Multimedia, ERole.Communications })
                Marshal.ThrowExceptionForHR(config.SetDefaultEndpoint(id, role));
        }
        finally
        {
            // The COM object is released even when a role fails.
            Marshal.ReleaseComObject(config);
        }
    }

    /// <summary>False when the device is no longer connected.</summary>
    public static bool SetMute(string id, bool muted)
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice device;
        // An unknown or removed device ID throws COMException from GetDevice.
        try { device = enumerator.GetDevice(id); }
        catch (COMException) { return false; }
        using var _ = device;
        // A device that exists but is not active is left unchanged and reported as false.
        if (device.State != DeviceState.Active) return false;
        device.AudioEndpointVolume.Mute = muted;
        return true;
    }

    /// <summary>
    /// These values are passed straight through COM, so they must keep Core Audio's ERole
    /// numbering.
    /// </summary>
    private enum ERole { Console = 0, Multimedia = 1, Communications = 2 }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient { }

    /// <summary>
    /// Core Audio's undocumented policy-config interface; only SetDefaultEndpoint is called, the
    /// methods before it hold their vtable slots.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, out IntPtr format);
        [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int defaultFormat, out IntPtr format);
        [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
        [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr endpointFormat, IntPtr mixFormat);
        [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int defaultPeriod, out long defaultPeriodOut, out long minimumPeriod);
        [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, ref long period);
        [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
        [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
        [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int storeType, IntPtr key, IntPtr value);
        [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int storeType, IntPtr key, IntPtr value);
        /// <summary>
        /// This is the eleventh method. Its position, not its name, decides which vtable slot is
        /// called, so the methods above must not be reordered or removed.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, ERole role);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int visible);
    }
}
