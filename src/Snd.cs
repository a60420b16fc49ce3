using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mariee
{
    /// Her sounds: loaded from the WAV files beside the plug-in, played as one-shots or loops.
    internal static class Snd
    {
        /// A sound from one or more files (a group, picked at random). A file that is not there
        /// is left out, so a sound with no file stays silent.
        internal static Sound Make(string name, float volume, float pitch, float random, params string[] files)
        {
            string dir = Path.GetDirectoryName(typeof(Snd).Assembly.Location);
            var clips = new List<AudioClip>();
            foreach (string f in files)
            {
                string path = Path.Combine(dir, f + ".wav");
                if (File.Exists(path)) clips.Add(Wav(f, File.ReadAllBytes(path)));
            }
            return new Sound { Sounds = clips.ToArray(), Volume = volume, Pitch = pitch, PitchRandom = random };
        }

        /// A 16-bit PCM WAV file.
        private static AudioClip Wav(string name, byte[] d)
        {
            int channels = 1, rate = 44100;
            for (int pos = 12; pos + 8 <= d.Length;)
            {
                string id = Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(d, pos + 10);
                    rate = BitConverter.ToInt32(d, pos + 12);
                }
                else if (id == "data")
                {
                    int count = Math.Min(size, d.Length - pos - 8) / 2;
                    float[] samples = new float[count];
                    for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(d, pos + 8 + i * 2) / 32768f;
                    AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos += 8 + size + (size & 1);
            }
            throw new InvalidDataException(name + ".wav holds no PCM data.");
        }

        /// A 3D source on its own child object.
        internal static AudioSource Source(Transform parent, string name, float minDist, float maxDist)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.minDistance = minDist;
            s.maxDistance = maxDist;
            return s;
        }

        /// Through the game's sound mixer, so its volume settings apply.
        internal static void Route(AudioSource src)
        {
            if (src && AudioManager.instance) src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }

        /// The sound's clips looped on a source of her own.
        internal static Sound Loop(Sound s, AudioSource src, float volume)
        {
            if (s == null || !src) return null;
            return new Sound { Sounds = s.Sounds, Volume = volume, Pitch = s.Pitch, Source = src };
        }

        internal static void Play(Sound s, Vector3 pos, float volume, float pitch)
        {
            if (s != null) s.Play(pos, volume, pitch);
        }

        /// Called every frame: the loop fades in while `on`, out otherwise.
        internal static void PlayLoop(Sound s, bool on, float fadeIn, float fadeOut, float pitch, float volume)
        {
            if (s != null) s.PlayLoop(on, fadeIn, fadeOut, pitch, volume);
        }
    }
}
