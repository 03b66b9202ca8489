// Stand-in for Windows' default audio output device behind NAudio's Core Audio names
// (NAudio.CoreAudioApi), compiled into the net10.0 build only, with just the members that
// AudioControl uses: one endpoint kept in the process, starting at 50 % and unmuted, that raises
// its volume notification whenever it changes.
namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

public enum Role { Console, Multimedia, Communications }

public sealed class AudioVolumeNotificationData;

public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

public sealed class MMDeviceEnumerator
{
    private static readonly MMDevice Speakers = new();

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Speakers;
}

public sealed class MMDevice
{
    public string ID => "speakers";
    public AudioEndpointVolume AudioEndpointVolume { get; } = new();
}

public sealed class AudioEndpointVolume
{
    private float _level = 0.5f;
    private bool _mute;

    public event AudioEndpointVolumeNotificationDelegate? OnVolumeNotification;

    public float MasterVolumeLevelScalar
    {
        get => _level;
        set { _level = Math.Clamp(value, 0f, 1f); Notify(); }
    }

    public bool Mute
    {
        get => _mute;
        set { _mute = value; Notify(); }
    }

    private void Notify() => OnVolumeNotification?.Invoke(new AudioVolumeNotificationData());
}
