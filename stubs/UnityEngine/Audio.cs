// A plain stand-in for Unity's AudioSource and mixer group: nothing is heard; a source holds its settings
// and knows, from the clip's length, whether it is still playing.
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public sealed class AudioSource : Behaviour
    {
        private float _startedAt = -1f;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public int priority { get; set; } = 128;

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float spatialBlend { get; set; }

        public AudioRolloffMode rolloffMode { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public float dopplerLevel { get; set; } = 1f;

        public float volume { get; set; } = 1f;

        /// <summary>From the (delayed) start until the clip ends, or until stopped when it loops.</summary>
        public bool isPlaying => _startedAt >= 0f && clip != null && (loop || Time.time < _startedAt + clip.length);

        public void Play() => _startedAt = Time.time;

        public void PlayDelayed(float delay) => _startedAt = Time.time + delay;

        public void Stop() => _startedAt = -1f;
    }
}
