// Stand-in for Plugin.Maui.Audio, which no registry here serves: the microphone. A recording is a
// WAV file as long as the time between StartAsync and StopAsync; the microphone here hears silence.
using RadioOnline.Stubs;

namespace Plugin.Maui.Audio;

public interface IAudioSource
{
    Stream GetAudioStream();
}

public interface IAudioRecorder
{
    Task StartAsync();
    Task<IAudioSource> StopAsync();
}

public interface IAudioManager
{
    IAudioRecorder CreateRecorder();
}

public class AudioManager : IAudioManager
{
    public static IAudioManager Current { get; } = new AudioManager();

    public IAudioRecorder CreateRecorder() => new AudioRecorder();
}

class FileAudioSource : IAudioSource
{
    readonly string path;
    public FileAudioSource(string path) => this.path = path;
    public Stream GetAudioStream() => new FileStream(path, FileMode.Open, FileAccess.Read);
}

class AudioRecorder : IAudioRecorder
{
    DateTime started;

    public Task StartAsync()
    {
        started = DateTime.Now;
        Console.WriteLine("[microphone] Recording");
        return Task.CompletedTask;
    }

    public Task<IAudioSource> StopAsync()
    {
        int dataSize = (int)((DateTime.Now - started).TotalSeconds * Wav.SampleRate) * 2;
        string path = Path.Combine(Path.GetTempPath(), $"recording-{Guid.NewGuid():N}.wav");
        using (var file = File.Create(path))
            Wav.Write(file, dataSize, dataSize);
        Console.WriteLine($"[microphone] Stopped, {dataSize / (double)Wav.ByteRate:0.0} s in {path}");
        return Task.FromResult<IAudioSource>(new FileAudioSource(path));
    }
}
