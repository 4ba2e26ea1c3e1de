// Stand-in for Plugin.Maui.Audio, which no registry here serves: the microphone. A recording is a
// WAV file as long as the time between StartAsync and StopAsync; the microphone here hears silence.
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
    const int SampleRate = 8000;
    DateTime started;

    public Task StartAsync()
    {
        started = DateTime.Now;
        Console.WriteLine("[microphone] Recording");
        return Task.CompletedTask;
    }

    public Task<IAudioSource> StopAsync()
    {
        int dataSize = (int)((DateTime.Now - started).TotalSeconds * SampleRate) * 2;
        string path = Path.Combine(Path.GetTempPath(), $"recording-{Guid.NewGuid():N}.wav");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write("RIFF"u8);
            writer.Write(36 + dataSize);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(dataSize);
            writer.Write(new byte[dataSize]);
        }
        Console.WriteLine($"[microphone] Stopped, {dataSize / 2 / (double)SampleRate:0.0} s in {path}");
        return Task.FromResult<IAudioSource>(new FileAudioSource(path));
    }
}
