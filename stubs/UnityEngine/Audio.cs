// Stand-in for the engine's audio: clips and sources keep the values set on them and play no sound.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float volumeValue = 1f, pitchValue = 1f;

        public bool loop { get; set; }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }

        public void Play()
        {
        }

        public void Stop()
        {
        }

        /// <summary>The clip the last PlayOneShot layered over this source (stand-in only: there is no mixer to hear it).</summary>
        public AudioClip lastOneShot { get; private set; }

        /// <summary>A one-shot layers over the source without changing its clip or state.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => lastOneShot = clip;
    }
}
