using System.Linq;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class BodyTests
{
    [Fact]
    public void ShowsTheSkinnedBodyAndPlaysTheClipOfItsMotion()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        FlinchMotion motion = actor.GetComponent<FlinchMotion>();
        // The summoned copy shows one skinned body from flinch.mesh, driven by its own bones.
        SkinnedMeshRenderer body = Assert.Single(actor.ActorRoot.GetComponentsInChildren<SkinnedMeshRenderer>());
        Assert.Equal(RuntimeAssets.Model.Meshes[0].Vertices.Length / 8, body.sharedMesh.vertices.Length);
        Assert.Equal(motion.Bones, body.bones);
        Assert.Equal(RuntimeAssets.Model.Bones.Select(bone => bone.Name), body.bones.Select(bone => bone.name));
        Assert.True(body.bones[0].IsChildOf(actor.ActorRoot));
        // Unwatched it creeps on a walk from flinch.motion, and in its rage it sprints.
        StandIn.Run(1);
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        Assert.True(Stage.RunUntil(() => motion.ClipName == "Walk", 3), motion.ClipName);
        Assert.True(Stage.RunUntil(() => motion.ClipName == "Sprint", 15), motion.ClipName);
    }
}
