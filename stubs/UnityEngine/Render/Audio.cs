// Stand-in for the Unity engine (UnityEngine): AudioSource, AudioClip, AudioListener and Font as plain holders (nothing is played or rasterised); only the members the client calls.
using System;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        float[] data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>Copies the samples in from offset (per channel frame); false when they don't fit.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (data == null || at < 0 || at + data.Length > this.data.Length) return false;
            Array.Copy(data, 0, this.data, at, data.Length);
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float time { get; set; }

        /// <summary>Playing from Play until Stop; nothing is heard.</summary>
        public bool isPlaying => playing && isActiveAndEnabled;

        public void Play() { if (clip) playing = true; }
        public void Stop() { playing = false; }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed partial class Font : Object
    {
        /// <summary>No fonts are rasterised here, so none are offered.</summary>
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }
}
