using NAudio.CoreAudioApi;

namespace AX;

/// <summary>The active sound devices, through Windows' Core Audio, after the system default ("").</summary>
public static class AudioDevices
{
    public static IReadOnlyList<AudioDevice> List(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<AudioDevice> { new("", "기본 장치") };
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (device)
            {
                devices.Add(new AudioDevice(device.ID, device.FriendlyName));
            }
        }
        return devices;
    }
}
