// Plain stand-in for Unity's AudioClip.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        // Interleaved samples, channels * samples of them.
        private float[] _data;

        private AudioClip()
        {
        }

        /// <summary>Samples per channel.</summary>
        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        /// <summary>Seconds.</summary>
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Unity refuses an empty clip too.
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("an audio clip needs at least one sample, one channel and a positive frequency");
            }
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>
        /// Writes interleaved samples from the given sample frame on; as in Unity, data running
        /// past the end wraps round to the start.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples)
            {
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            }
            return true;
        }
    }
}
