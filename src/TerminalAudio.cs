/*
 * Loads the deploy and fold clips from embedded resources and plays them as one-shot 3D sounds.
 * Load must run before Play; until then both clips are null and Play stays silent.
 */
using System;
using System.IO;
using UnityEngine;
namespace PortableTerminal
{
    // Embedded deploy and fold sounds, played spatialized at a world position.
    internal static class TerminalAudio
    {
        private static AudioClip open, close;
        internal static void Load() { open = LoadClip("open"); close = LoadClip("close"); }
        private static AudioClip LoadClip(string name)
        {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("PortableTerminal." + name + ".pcm"))
            using (var memory = new MemoryStream()) { stream.CopyTo(memory); var data = PcmSamples.Decode(memory.ToArray());
                // Clips are mono at 24,000 Hz with one sample per decoded value, so the length in
                // seconds is data.Length / 24000.
                var clip = AudioClip.Create("Portable terminal " + name, data.Length, 1, 24000, false);
                if (!clip.SetData(data, 0)) throw new InvalidOperationException("Could not initialize portable terminal " + name + " audio.");
                return clip; }
        }
        internal static void Play(Vector3 position, bool deploying)
        {
            var clip = deploying ? open : close;
            if (!clip) return;
            // Each playback gets its own temporary object, so overlapping sounds do not cut each
            // other off, and it is destroyed 0.1 s after the clip ends. Volume falls linearly from
            // 1 m to silence at 10 m.
            var host = new GameObject("Portable terminal transition sound") { transform = { position = position } };
            var source = host.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear; source.minDistance = 1f; source.maxDistance = 10f; source.dopplerLevel = 0f; source.volume = 1f;
            source.clip = clip; source.Play(); UnityEngine.Object.Destroy(host, clip.length + .1f);
        }
    }
}
