using NAudio.CoreAudioApi;

namespace ZenreNo.Agent;

/// <summary>
/// Volume and mute of the default output device, through Core Audio. A change made anywhere
/// (the endpoint's volume notification) pokes StateSignal, so the hub sees it at once.
/// </summary>
public sealed class AudioControl
{
    private readonly Lock _lock = new();
    private MMDeviceEnumerator? _devices;
    private string? _id;
    private AudioEndpointVolume? _volume;

    /// <summary>Null when there is no default endpoint or Core Audio fails.</summary>
    public AudioSnapshot? Snapshot()
    {
        try
        {
            var v = Endpoint();
            return new AudioSnapshot((int)Math.Round(v.MasterVolumeLevelScalar * 100), v.Mute);
        }
        catch (Exception) { return null; }
    }

    /// <summary>A level outside 0–100 changes nothing.</summary>
    public bool SetVolume(int level)
    {
        if (level is < 0 or > 100) return false;
        try { Endpoint().MasterVolumeLevelScalar = level / 100f; return true; }
        catch (Exception) { return false; }
    }

    public bool ToggleMute()
    {
        try { var v = Endpoint(); v.Mute = !v.Mute; return true; }
        catch (Exception) { return false; }
    }

    /// The default endpoint's volume; a new default device is watched in place of the old one.
    private AudioEndpointVolume Endpoint()
    {
        lock (_lock)
        {
            _devices ??= new MMDeviceEnumerator();
            var device = _devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            if (_volume is null || device.ID != _id)
            {
                if (_volume is not null) _volume.OnVolumeNotification -= Changed;
                (_id, _volume) = (device.ID, device.AudioEndpointVolume);
                _volume.OnVolumeNotification += Changed;
            }
            return _volume;
        }
    }

    private static void Changed(AudioVolumeNotificationData data) => StateSignal.Poke();
}
