// Shared by the microphone stand-in (Audio.cs) and the server stand-in, which links this file: a WAV
// of silence, 8 kHz, 16 bit, mono, whose header announces dataSize bytes and whose body holds
// bodySize of them.
namespace RadioOnline.Stubs;

static class Wav
{
    public const int SampleRate = 8000;
    public const int ByteRate = SampleRate * 2;

    public static void Write(Stream stream, int dataSize, int bodySize)
    {
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        writer.Write("RIFF"u8);
        writer.Write(36 + dataSize);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(ByteRate);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataSize);
        writer.Write(new byte[bodySize]);
    }
}
