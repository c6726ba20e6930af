/*
 * Reads each WAV listed in names from the Audio folder once, in that order, and stores it in the
 * slot of the same index. Get casts a MonsterSound id to one of those indices.
 */
using System.IO;
using Flinch.Core;
using UnityEngine;

namespace Flinch.Mod;

/// WAV files decoded once into AudioClips and looked up by sound id.
public static class SoundBank
{
    private static readonly AudioClip[] clips = new AudioClip[18];
    private static readonly string[] names =
    {
        "hurt1", "hurt2", "hurt3", "hurt4", "idle", "detect", "lost1", "lost2", "step", "hit",
        "roar", "ambience", "breath", "scare1", "scare2", "scare3", "scare4", "scare5"
    };

    public static void Load(string directory)
    {
        for (var i = 0; i < names.Length; i++)
        {
            using var stream = File.OpenRead(Path.Combine(directory, "Audio", names[i] + ".wav"));
            var wave = PcmWave.Read(stream);
            // AudioClip length counts sample frames, so the interleaved sample count is divided by
            // the channel count. For example, 2000 stereo samples make 1000 frames.
            var clip = AudioClip.Create("Flinch " + names[i], wave.Samples.Length / wave.Channels,
                wave.Channels, wave.Rate, false);
            // A failed SetData throws and stops loading. Clips loaded before it stay stored.
            if (!clip.SetData(wave.Samples, 0))
                throw new InvalidDataException("Cannot load Flinch audio " + names[i]);
            clips[i] = clip;
        }
    }

    /// <summary>
    /// An id outside the array returns null instead of throwing.
    /// </summary>
    public static AudioClip Get(MonsterSound id)
        => id >= 0 && (int)id < clips.Length ? clips[(int)id] : null;
}
