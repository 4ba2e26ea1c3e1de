// Stand-in for CommunityToolkit.Maui.MediaElement, which no registry here serves: the sound output.
// Play opens the source (a file that exists, or a URL whose HTTP answer is 2xx) and plays it, else
// fails; the position moves with the clock times the speed. A WAV file's header gives the duration,
// and reaching it ends the media. Each change of state prints "[player] <state> <source>". Like a
// platform player, it takes Play, Pause, Stop and SeekTo on the UI thread only.
using CommunityToolkit.Maui.Core.Primitives;
using Microsoft.Maui.Controls;
using System.Diagnostics;

namespace CommunityToolkit.Maui.Core.Primitives
{
    public enum MediaElementState { None, Opening, Buffering, Playing, Paused, Stopped, Failed }
}

namespace CommunityToolkit.Maui.Views
{
    public class MediaSource
    {
        public string? Uri { get; private init; }
        public string? Path { get; private init; }

        public static MediaSource FromUri(string? uri) => new MediaSource { Uri = uri };
        public static MediaSource FromFile(string? path) => new MediaSource { Path = path };

        public override string ToString() => Uri ?? Path ?? "";
    }

    public class MediaElement : View
    {
        static readonly HttpClient http = new HttpClient();

        MediaSource? source;
        MediaElementState state = MediaElementState.None;
        TimeSpan position;
        readonly Stopwatch clock = new Stopwatch();
        double speed = 1;
        TimeSpan? duration;
        int opening;

        public event EventHandler? MediaEnded;
        public event EventHandler? MediaFailed;

        public bool ShouldAutoPlay { get; set; }
        public double Volume { get; set; } = 1;

        public MediaElementState CurrentState => state;

        public MediaSource? Source
        {
            get => source;
            set
            {
                source = value;
                duration = null;
                position = TimeSpan.Zero;
                clock.Reset();
                SetState(value == null ? MediaElementState.None : MediaElementState.Stopped);
                if (value != null && ShouldAutoPlay)
                    Play();
            }
        }

        public TimeSpan Position => state == MediaElementState.Playing ? position + clock.Elapsed * speed : position;

        public double Speed
        {
            get => speed;
            set
            {
                position = Position;
                clock.Restart();
                speed = value;
            }
        }

        public async void Play()
        {
            OnUiThread();
            if (source == null || state == MediaElementState.Playing)
                return;
            int attempt = ++opening;
            SetState(MediaElementState.Opening);
            bool opened = await Open(source);
            if (attempt != opening || state != MediaElementState.Opening)
                return;
            if (!opened)
            {
                SetState(MediaElementState.Failed);
                MediaFailed?.Invoke(this, EventArgs.Empty);
                return;
            }
            clock.Restart();
            SetState(MediaElementState.Playing);
            if (duration != null)
                Dispatcher.StartTimer(TimeSpan.FromMilliseconds(250), CheckEnded);
        }

        public void Pause()
        {
            OnUiThread();
            if (state != MediaElementState.Playing)
                return;
            position = Position;
            clock.Reset();
            SetState(MediaElementState.Paused);
        }

        public void Stop()
        {
            OnUiThread();
            opening++;
            position = TimeSpan.Zero;
            clock.Reset();
            if (source != null)
                SetState(MediaElementState.Stopped);
        }

        public Task SeekTo(TimeSpan to, CancellationToken token = default)
        {
            OnUiThread();
            if (to < TimeSpan.Zero)
                to = TimeSpan.Zero;
            if (duration is TimeSpan end && to > end)
                to = end;
            position = to;
            if (state == MediaElementState.Playing)
                clock.Restart();
            return Task.CompletedTask;
        }

        void OnUiThread()
        {
            if (Dispatcher.IsDispatchRequired)
                throw new InvalidOperationException("The player is used off the UI thread.");
        }

        bool CheckEnded()
        {
            if (state != MediaElementState.Playing)
                return false;
            if (duration is TimeSpan end && Position >= end)
            {
                position = end;
                clock.Reset();
                SetState(MediaElementState.Stopped);
                MediaEnded?.Invoke(this, EventArgs.Empty);
                return false;
            }
            return true;
        }

        async Task<bool> Open(MediaSource media)
        {
            try
            {
                if (media.Path != null)
                {
                    if (!File.Exists(media.Path))
                        return false;
                    using var file = File.OpenRead(media.Path);
                    duration = WavDuration(file);
                    return true;
                }
                using var response = await http.GetAsync(media.Uri, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode)
                    return true;
            }
            catch (Exception)
            {
            }
            // A player gives up on a source it cannot open after a short wait, not at once.
            await Task.Delay(500);
            return false;
        }

        static TimeSpan? WavDuration(Stream stream)
        {
            var header = new byte[44];
            if (stream.Read(header, 0, 44) < 44 || System.Text.Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
                return null;
            int byteRate = BitConverter.ToInt32(header, 28);
            int dataSize = BitConverter.ToInt32(header, 40);
            return byteRate > 0 ? TimeSpan.FromSeconds((double)dataSize / byteRate) : null;
        }

        void SetState(MediaElementState value)
        {
            if (state == value)
                return;
            state = value;
            Console.WriteLine($"[player] {value} {source}");
        }
    }
}
