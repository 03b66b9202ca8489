// Stand-in for Windows' media-session API (Windows.Media.Control over WinRT), compiled into the
// net10.0 build only, with just the members that MediaMonitor calls. It plays the part of one
// media app whose state comes from the JSON file named by the setting ELDERIA_MEDIA:
//   {"app": "Spotify.exe", "playing": true,
//    "tracks": [{"title": "…", "artist": "…", "album": "…", "seconds": 215, "cover": "a.png"}]}
// The cover path is relative to the file. Without the setting or the file there is no session.
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamReference
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        ulong Size { get; }
        string ContentType { get; }
    }

    /// A cover file opened as a WinRT stream, with the content type its extension names.
    internal sealed class FileRandomAccessStream(string path) : IRandomAccessStreamReference, IRandomAccessStreamWithContentType
    {
        internal Stream? Stream { get; private set; }
        public ulong Size => (ulong)Stream!.Length;
        public string ContentType => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            var ext => "image/" + ext.TrimStart('.'),
        };

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync()
            => Task.FromResult<IRandomAccessStreamWithContentType>(new FileRandomAccessStream(path) { Stream = File.OpenRead(path) });

        public void Dispose() => Stream?.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// Only this stub's own cover streams can be converted here, and any other stream fails the
        /// cast, unlike the real extension, which wraps any WinRT stream.
        /// </summary>
        public static Stream AsStreamForRead(this IRandomAccessStreamWithContentType stream)
            => ((FileRandomAccessStream)stream).Stream!;
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class CurrentSessionChangedEventArgs;
    public sealed class MediaPropertiesChangedEventArgs;

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private GlobalSystemMediaTransportControlsSession? _session;

        // One media app, never replaced, so the current session does not change.
#pragma warning disable CS0067
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, CurrentSessionChangedEventArgs>? CurrentSessionChanged;
#pragma warning restore CS0067

        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

        /// <summary>The app starts once its session file is there.</summary>
        public GlobalSystemMediaTransportControlsSession? GetCurrentSession()
        {
            if (_session is null && Environment.GetEnvironmentVariable("ELDERIA_MEDIA") is { Length: > 0 } file && File.Exists(file))
                _session = new(file);
            return _session;
        }
    }

    public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(
        string Title, string Artist, string AlbumTitle, IRandomAccessStreamReference? Thumbnail);

    public sealed record GlobalSystemMediaTransportControlsSessionPlaybackControls(bool IsPlaybackPositionEnabled);

    public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(
        GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus, double? PlaybackRate,
        GlobalSystemMediaTransportControlsSessionPlaybackControls Controls);

    public sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(
        TimeSpan StartTime, TimeSpan EndTime, TimeSpan Position, DateTimeOffset LastUpdatedTime);

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private sealed record Track(string Title, string Artist, string Album, double Seconds, string? Cover = null);

        private readonly Lock _lock = new();
        private readonly string _dir;
        private readonly Track[] _tracks;
        private int _track;
        private bool _playing;
        private TimeSpan _position;             // where the track was at _updated
        private DateTimeOffset _updated = DateTimeOffset.Now;

        internal GlobalSystemMediaTransportControlsSession(string file)
        {
            var root = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            _dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
            SourceAppUserModelId = root.GetProperty("app").GetString() ?? "";
            _playing = root.TryGetProperty("playing", out var p) && p.GetBoolean();
            _tracks = root.GetProperty("tracks").Deserialize<Track[]>(JsonSerializerOptions.Web) ?? [];
        }

        public string SourceAppUserModelId { get; }
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;

        private Track Current => _tracks[_track];
        private TimeSpan Length => TimeSpan.FromSeconds(Current.Seconds);
        private TimeSpan Now => _playing ? Min(_position + (DateTimeOffset.Now - _updated), Length) : _position;
        private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            lock (_lock)
                return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(
                    Current.Title, Current.Artist, Current.Album,
                    Current.Cover is null ? null : new FileRandomAccessStream(Path.Combine(_dir, Current.Cover))));
        }

        /// <summary>
        /// The status here is only Playing or Paused and the rate is always 1.0, whereas Windows
        /// also reports the other statuses and whatever rate the app sets, which may be null.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            lock (_lock)
                return new(_playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                    1.0, new(IsPlaybackPositionEnabled: true));
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (_lock) return new(TimeSpan.Zero, Length, _position, _updated);
        }

        /// <summary>
        /// Every control request is answered true in this stub, whereas Windows answers false when
        /// the app does not accept the request.
        /// </summary>
        public Task<bool> TryTogglePlayPauseAsync() => Change(() => _playing = !_playing);
        public Task<bool> TryPauseAsync() => Change(() => _playing = false);
        public Task<bool> TrySkipNextAsync() => Skip(1);
        public Task<bool> TrySkipPreviousAsync() => Skip(-1);

        public Task<bool> TryChangePlaybackPositionAsync(long ticks)
            => Change(() => _position = Min(TimeSpan.FromTicks(Math.Max(0, ticks)), Length));

        private Task<bool> Skip(int by)
        {
            var ok = Change(() => { _track = (_track + by + _tracks.Length) % _tracks.Length; _position = TimeSpan.Zero; });
            MediaPropertiesChanged?.Invoke(this, new());
            return ok;
        }

        /// Applies a change on the position as it stands now, which becomes the timeline's update.
        private Task<bool> Change(Action change)
        {
            lock (_lock)
            {
                (_position, _updated) = (Now, DateTimeOffset.Now);
                change();
            }
            return Task.FromResult(true);
        }
    }
}
