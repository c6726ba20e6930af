/*
 * Gives a monster body seven child AudioSources, each raised to a set height and set up for 3D
 * logarithmic falloff, with two of them switched to flat 2D playback. Play picks a source by sound
 * kind, reshapes its range and rolloff for steps, detections and voice lines, scales its volume by
 * the plugin's sound volume times a per-kind gain, and restarts it. Breathing is meant to be
 * called every frame: it fades a looping breath toward a target and, at most four times a second,
 * muffles the five spatial sources when the line from the monster's head height to the living
 * player's eye is blocked. Pursuit changes how far and how loud footsteps carry.
 */
using System.Linq;
using UnityEngine;

namespace Flinch.Mod;

public sealed class MonsterAudio
{
    /// <summary>
    /// localCue and ambience get spatialBlend 0 in the constructor, so they sound the same wherever
    /// the listener stands; the other five stay fully 3D.
    /// </summary>
    private readonly AudioSource voice, hurt, feet, impact, breath, localCue, ambience;
    private readonly AudioLowPassFilter[] filters;
    public bool Pursuit;
    public bool VoiceBusy => voice.isPlaying;
    /// <summary>
    /// acousticAt is the next Time.time at which the occlusion check in Breathing may run again.
    /// </summary>
    private readonly Transform body; private float acousticAt;
    public MonsterAudio(Transform body)
    {
        this.body = body;
        voice = AddSource("voice", 1.6f, 25); hurt = AddSource("hurt", 1.2f, 22); feet = AddSource("feet", 0.1f, 18);
        impact = AddSource("impact", 1, 22);
        breath = AddSource("breathing", 1.6f, 8); breath.loop = true;
        localCue = AddSource("local surprise", 1.6f, 15); localCue.spatialBlend = 0;
        ambience = AddSource("local ambience", 1, 20); ambience.spatialBlend = 0;
        // Only the five spatial sources get a low-pass filter, and a 20000 Hz cutoff leaves them
        // effectively unfiltered until occlusion lowers it.
        filters = new[] { voice, hurt, feet, impact, breath }.Select(s => s.gameObject.AddComponent<AudioLowPassFilter>()).ToArray();
        foreach (var filter in filters) filter.cutoffFrequency = 20000;
    }
    public void Play(MonsterSound sound)
    {
        var clip = SoundBank.Get(sound); if (!clip || Plugin.SoundVolume.Value <= 0) return;
        // The pattern cases rely on MonsterSound's enum order: every value up to Hurt goes to
        // hurt, every value from Support on goes to localCue, and anything not matched falls to
        // voice.
        var source = sound switch { <= MonsterSound.Hurt => hurt, MonsterSound.Step => feet, MonsterSound.Hit => impact,
            MonsterSound.Ambience => ambience, >= MonsterSound.Support => localCue, _ => voice };
        if (AudioManager.instance) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        // An Idle sound is dropped while the voice source is already playing, so it never cuts off
        // another voice line.
        if (sound == MonsterSound.Idle && voice.isPlaying) return;
        if (sound == MonsterSound.Step)
        {
            // Outside pursuit, steps use the steep NearRolloff curve instead of logarithmic
            // falloff, so they fade fast with distance.
            source.maxDistance = Core.StealthAudio.StepRange(Pursuit);
            source.minDistance = Pursuit ? 2 : .8f;
            source.rolloffMode = Pursuit ? AudioRolloffMode.Logarithmic : AudioRolloffMode.Custom;
            if (!Pursuit)
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, NearRolloff());
        }
        else if (sound == MonsterSound.Detect)
        {
            source.maxDistance = 9; source.minDistance = 1;
            source.rolloffMode = AudioRolloffMode.Custom;
            // NearRolloff works on distance as a fraction of maxDistance; with maxDistance 9,
            // volume is 0.75 at 1.8 m, 0.18 at 5.4 m and silent at 9 m.
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, NearRolloff());
        }
        else if (source == voice)
        {
            // Reapplies the voice source's construction values (25 m, 2 m, logarithmic), so a
            // custom curve set on that source by an earlier call does not linger.
            source.maxDistance = 25; source.minDistance = 2;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
        }
        // Example: a Hit at SoundVolume 0.8 plays at 0.8 × 0.65 = 0.52.
        var gain = sound switch { MonsterSound.Step => Core.StealthAudio.StepGain(Pursuit),
            MonsterSound.Detect => .3f, MonsterSound.Hit => .65f,
            MonsterSound.Ambience => .2f, >= MonsterSound.Support => .5f, _ => 1 };
        // Stopping first means a new sound on a busy source restarts it rather than layering;
        // pitch is reset to 1 each time.
        source.Stop();
        source.clip = clip; source.volume = Plugin.SoundVolume.Value * gain; source.pitch = 1;
        source.Play();
    }
    private static AnimationCurve NearRolloff() => new AnimationCurve(
        new Keyframe(0, 1), new Keyframe(.2f, .75f), new Keyframe(.6f, .18f), new Keyframe(1, 0));
    public void Breathing(bool allowed)
    {
        if (AudioManager.instance) breath.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        var target = allowed ? Plugin.SoundVolume.Value * .65f : 0;
        // Volume moves by at most 2 per second, so rising from 0 to 0.65 at full SoundVolume takes
        // about a third of a second.
        breath.volume = Mathf.MoveTowards(breath.volume, target, Time.deltaTime * 2);
        if (allowed && target > 0 && !breath.isPlaying)
        {
            breath.clip = SoundBank.Get(MonsterSound.Breath);
            if (breath.clip) breath.Play();
        }
        // The source is stopped only once the fade has reached near zero, so disallowing breathing
        // fades it out instead of cutting it.
        if (!allowed && breath.volume < .001f) breath.Stop();
        if (Time.time < acousticAt) return;
        acousticAt = Time.time + .25f;
        var player = PlayerAvatar.instance;
        // A dead or absent player counts as not hidden, which leaves the filters open.
        bool hidden = WorldQueries.Living(player) &&
            !WorldQueries.Clear(body.position + Vector3.up * 1.4f, WorldQueries.Eye(player));
        // A 1600 Hz cutoff muffles the spatial sources while the line of sight is blocked.
        foreach (var filter in filters) filter.cutoffFrequency = hidden ? 1600 : 20000;
    }
    public void Stop() { voice.Stop(); hurt.Stop(); feet.Stop(); impact.Stop(); breath.Stop(); localCue.Stop(); ambience.Stop(); }
    /// <summary>
    /// Each source sits on its own child object at the given height above the body, with Doppler
    /// off and no autoplay.
    /// </summary>
    private AudioSource AddSource(string name, float height, float range)
    {
        var holder = new GameObject("Flinch audio " + name); holder.transform.SetParent(body, false);
        holder.transform.localPosition = Vector3.up * height;
        var source = holder.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 1;
        source.dopplerLevel = 0; source.minDistance = 2; source.maxDistance = range; source.rolloffMode = AudioRolloffMode.Logarithmic;
        return source;
    }
}
