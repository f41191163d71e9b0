/*
 * Builds a complete in-memory WAV file holding a two-second siren: a 44-byte header for 16-bit
 * mono PCM at 22050 Hz, followed by 44100 samples.
 */
using System;
using System.IO;
using System.Text;

namespace TorpedoControl;

public static class SirenWave
{
    public static byte[] Create()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF chunk size is the 36 remaining header bytes plus 88200 data bytes.
        writer.Write(88236);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(22050);
        writer.Write(44100);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        // The data size is 44100 samples times 2 bytes each.
        writer.Write(88200);

        var phase = 0.0;
        for (var i = 0; i < 44100; i++)
        {
            var t = i / 22050.0;
            // Amplitude ramps linearly from 0 over the first and last 25 ms of the two seconds.
            var envelope = Math.Min(1, Math.Min(t / .025, (2 - t) / .025));
            // The pitch sweeps between 390 and 910 Hz once per second.
            var frequency = 650 + 260 * Math.Sin(2 * Math.PI * t);
            // Accumulating phase, instead of computing sin(2πft) directly, keeps the waveform
            // continuous while the frequency changes.
            phase += 2 * Math.PI * frequency / 22050;
            // Samples peak at 22% of full scale.
            writer.Write((short)(Math.Sin(phase) * short.MaxValue * .22 * envelope));
        }
        writer.Flush();
        return stream.ToArray();
    }
}
