using System.IO;
using UnityEngine;

namespace PortableTerminal;

internal static class TransitionSound
{
    internal static bool ShouldPlay(bool wasDeployed, bool deployed, bool audible) =>
        audible && wasDeployed != deployed;
}

internal static class TerminalAudio
{
    private static AudioClip? open, close;

    internal static void Load()
    {
        open = LoadClip("open");
        close = LoadClip("close");
    }

    private static AudioClip LoadClip(string name)
    {
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(
            $"PortableTerminal.{name}.pcm")!;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var samples = PcmSamples.Decode(buffer.ToArray());
        var clip = AudioClip.Create($"Portable terminal {name}", samples.Length,
            1, 24000, false);
        if (!clip.SetData(samples, 0))
            throw new System.InvalidOperationException(
                $"Could not initialize portable terminal {name} audio.");
        return clip;
    }

    internal static void Play(Vector3 position, bool deploying)
    {
        var clip = deploying ? open : close;
        if (!clip) return;
        var holder = new GameObject("Portable terminal transition sound")
        {
            transform = { position = position },
        };
        var source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 10f;
        source.dopplerLevel = 0f;
        source.volume = 1f;
        source.clip = clip;
        source.Play();
        Object.Destroy(holder, clip.length + .1f);
    }
}
