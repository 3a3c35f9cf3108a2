using System.Collections.Generic;
using UnityEngine;

namespace CrossverseCards.Util
{
    /// <summary>
    /// Plays the mod's sounds by name through one shared AudioSource, scaled by the mod's volume
    /// setting.
    /// </summary>
    internal static class Sfx
    {
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();
        private static AudioSource source;

        /// <summary>
        /// Plays the clip once at volume times the mod's sound volume. A clip asked for again
        /// within minGap seconds of its last play is skipped, so repeating sounds do not pile up.
        /// </summary>
        internal static void Play(string clip, float volume = 1f, float pitch = 1f, float minGap = 0f)
        {
            float last;
            if (minGap > 0f && LastPlayed.TryGetValue(clip, out last) && Time.time - last < minGap) return;
            LastPlayed[clip] = Time.time;
            if (source == null)
            {
                GameObject go = new GameObject("XV_Sfx");
                Object.DontDestroyOnLoad(go);
                source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
            }
            source.pitch = pitch;
            source.PlayOneShot(Clip(clip), volume * Plugin.SoundVolume.Value);
        }

        private static AudioClip Clip(string name)
        {
            AudioClip c;
            if (Clips.TryGetValue(name, out c) && c != null) return c;
            // The sound files are not shipped, so every name gets a silent tenth of a second.
            c = AudioClip.Create(name, 4410, 1, 44100, false);
            Clips[name] = c;
            return c;
        }
    }
}
