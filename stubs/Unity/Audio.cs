// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): AudioClip, AudioSource,
// AudioLowPassFilter and AudioMixerGroup. A plain replacement so the plugin runs here: clips keep their
// samples, a source "plays" for the clip's length in game time, and nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AudioClip : Object
    {
        float[] data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("Length, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // Fails when the samples do not fit from the offset on.
        public bool SetData(float[] samples, int offsetSamples)
        {
            if (samples is null || offsetSamples < 0 || (offsetSamples * channels) + samples.Length > data.Length) return false;
            Array.Copy(samples, 0, data, offsetSamples * channels, samples.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // Every clip started, for the host and the tests to read; StandIn.Reset clears it.
        public static readonly List<AudioClip> Played = new();

        float endsAt = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        AnimationCurve customRolloff;

        public bool isPlaying => clip && (loop ? endsAt == float.PositiveInfinity : Time.time < endsAt);

        public void Play()
        {
            if (!clip) return;
            endsAt = loop ? float.PositiveInfinity : Time.time + clip.length / Mathf.Max(Mathf.Abs(pitch), .01f);
            Played.Add(clip);
        }

        public void Stop() => endsAt = float.NegativeInfinity;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff) customRolloff = curve;
        }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
