// Stand-in for the parent plug-in's asset loading: files are found under the registered plug-in
// folders. Sounds are read (a WAV's length from its header) and playing one is recorded, since
// mixing is a mixer's part; a texture takes its size from the PNG header and stays blank.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    public static class GojoAssets
    {
        public sealed class DecodedAttackSound
        {
            public string Name;
            public string Group;
            public float Volume;
            /// <summary>Where a looping sound starts over; 0 for a one-shot.</summary>
            public float LoopSeconds;
            /// <summary>Length read from a WAV header; 0 where the format is not read here.</summary>
            public float Seconds;
            public int Bytes;
        }

        public sealed class PlayedSound
        {
            public DecodedAttackSound Sound;
            public Vector3 Position;
            public float Volume;
        }

        /// <summary>Every sound played, for checks.</summary>
        public static readonly List<PlayedSound> Played = new List<PlayedSound>();

        /// <summary>The sound in that file, or null when no registered folder holds it.</summary>
        public static DecodedAttackSound LoadSound(string file, float volume, string group, float loopSeconds)
        {
            string path = JujutsuAssetPaths.Find(file);
            if (path == null) return null;
            byte[] data = File.ReadAllBytes(path);
            return new DecodedAttackSound
            {
                Name = Path.GetFileNameWithoutExtension(file), Group = group, Volume = volume, LoopSeconds = loopSeconds,
                Seconds = WavSeconds(data), Bytes = data.Length
            };
        }

        // RIFF chunks: the fmt chunk's byte rate over the data chunk's size.
        private static float WavSeconds(byte[] data)
        {
            if (data.Length < 12 || BitConverter.ToInt32(data, 0) != 0x46464952) return 0f;
            int byteRate = 0;
            for (int at = 12; at + 8 <= data.Length;)
            {
                string chunk = System.Text.Encoding.ASCII.GetString(data, at, 4);
                int size = BitConverter.ToInt32(data, at + 4);
                if (chunk == "fmt " && at + 16 <= data.Length) byteRate = BitConverter.ToInt32(data, at + 16);
                if (chunk == "data") return byteRate > 0 ? size / (float)byteRate : 0f;
                at += 8 + size + (size & 1);
            }
            return 0f;
        }

        public static DecodedAttackSound PickVoice(DecodedAttackSound[] voices) =>
            voices == null || voices.Length == 0 ? null : voices[UnityEngine.Random.Range(0, voices.Length)];

        /// <summary>Plays the sound (records it); null when there is nothing to play.</summary>
        public static PlayedSound PlayAttackSound(DecodedAttackSound sound, Vector3 position, float volume, float pitchJitter,
            string group, bool authorityOnly, bool loop, bool? spatial)
        {
            if (sound == null) return null;
            var played = new PlayedSound { Sound = sound, Position = position, Volume = volume * sound.Volume };
            Played.Add(played);
            return played;
        }

        /// <summary>The icon file's sprite when one ships, else what the drawing callback makes.</summary>
        public static Sprite LoadIcon(string name, Func<Sprite> draw)
        {
            Texture2D texture = LoadPersistentTexture(name + ".png", "tex" + name);
            if (!texture) return draw();
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            PreparePersistentSprite(sprite);
            return sprite;
        }

        /// <summary>Kept through scene loads, as the icons are shared for the whole run.</summary>
        public static void PreparePersistentSprite(Sprite sprite)
        {
            if (!sprite) return;
            sprite.hideFlags = HideFlags.DontSave;
            if (sprite.texture) sprite.texture.hideFlags = HideFlags.DontSave;
        }

        public static Texture2D LoadPersistentTexture(string file, string name)
        {
            string path = JujutsuAssetPaths.Find(file);
            if (path == null) return null;
            byte[] data = File.ReadAllBytes(path);
            // The IHDR chunk holds the width and height, big-endian, at bytes 16 and 20.
            int width = data.Length >= 24 ? data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19] : 1;
            int height = data.Length >= 24 ? data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23] : 1;
            return new Texture2D(Math.Max(1, width), Math.Max(1, height), TextureFormat.RGBA32, false)
            {
                name = name, hideFlags = HideFlags.DontSave
            };
        }
    }

    /// <summary>The kit's shared hit and whoosh sounds; playing them is the mixer's part.</summary>
    public static class JujutsuSfxAssets
    {
        public static void PlayMeleeHeavy(Vector3 position)
        {
        }

        public static void PlayMeleeLight(Vector3 position)
        {
        }

        public static void PlayHeavyWhoosh(Vector3 position, float volume)
        {
        }

        public static void PlayLightWhoosh(Vector3 position, float volume)
        {
        }
    }
}
