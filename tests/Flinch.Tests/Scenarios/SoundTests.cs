/*
 * Checks the actor's audio by clip name. It plays one detect sound when it first sees the player
 * and step sounds once it moves unwatched. At a SoundVolume of 0 it plays nothing, even while it
 * moves. The volume setting is shared, so it is put back in finally.
 */
using System.Linq;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class SoundTests
{
    /// <summary>
    /// Returns the names of every clip recorded in AudioSource.Played, in playing order.
    /// </summary>
    static string[] Played() => AudioSource.Played.Select(clip => clip.name).ToArray();

    [Fact]
    public void SpeaksWhenItSeesThePlayerStepsAsItMovesAndIsSilentAtVolumeZero()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        StandIn.Run(1);
        Assert.Equal(new[] { "Flinch detect" }, Played());
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        Assert.True(Stage.RunUntil(() => Played().Contains("Flinch step"), 5), string.Join(", ", Played()));
        float volume = Plugin.SoundVolume.Value;
        try
        {
            Plugin.SoundVolume.Value = 0;
            // The record is cleared so only clips played at volume zero are counted.
            AudioSource.Played.Clear();
            Vector3 start = actor.PhysicsRoot.position;
            StandIn.Run(8);
            Assert.True(Vector3.Distance(start, actor.PhysicsRoot.position) > 1, "it should have moved");
            Assert.Empty(Played());
        }
        finally { Plugin.SoundVolume.Value = volume; }
    }
}
