// Stand-in for the engine's audio: clips and sources keep the values set on them and play no sound.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float volumeValue = 1f, pitchValue = 1f, startedAt;
        bool playing;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }

        /// <summary>Playing from Play until Stop, or until a non-looping clip has run its length at the current pitch.</summary>
        public bool isPlaying =>
            playing && isActiveAndEnabled && clip != null &&
            (loop || (Time.unscaledTime - startedAt) * Mathf.Abs(pitchValue) < clip.length);

        public void Play()
        {
            playing = true;
            startedAt = Time.unscaledTime;
        }

        public void Stop() => playing = false;

        /// <summary>The clip the last PlayOneShot layered over this source (stand-in only: there is no mixer to hear it).</summary>
        public AudioClip lastOneShot { get; private set; }

        /// <summary>A one-shot layers over the source without changing its clip or state.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => lastOneShot = clip;
    }
}
