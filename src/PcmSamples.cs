/*
 * Converts raw little-endian signed 16-bit PCM bytes into float samples scaled to the range -1 to
 * just under 1.
 */
using System;

namespace PortableTerminal;

internal static class PcmSamples
{
    internal static float[] Decode(byte[] pcm)
    {
        // Null, empty or odd-length input throws, because every sample needs exactly two bytes.
        if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0)
            throw new ArgumentException("Expected nonempty 16-bit PCM audio.");
        var samples = new float[pcm.Length / 2];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)(pcm[i * 2] | pcm[i * 2 + 1] << 8) / 32768f;
        return samples;
    }
}
