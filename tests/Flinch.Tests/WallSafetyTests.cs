/*
 * Unit tests for WallSafety. Solve bends a two-bone arm so its end reaches a goal, bending toward
 * a pole and stopping fully stretched when the goal is out of reach. Move carries a body toward a
 * target and stops before a wall, in a pose that ClearStepPose accepts. ClearPose reports a pose
 * as clear in the open and blocked inside a wall. Each test calls StandIn.Reset first, and the
 * Bone, Arm and Wall helpers build the transforms and the collider.
 */
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests;

public class WallSafetyTests
{
    /// <summary>
    /// Creates a named transform under the given parent; false keeps the local position as given
    /// rather than preserving the world position.
    /// </summary>
    static Transform Bone(string name, Transform parent, Vector3 local)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = local;
        return bone;
    }

    // An arm of two 0.5 m bones hanging straight down from the origin.
    static (Transform, Transform, Transform) Arm()
    {
        var upper = Bone("upper", null, Vector3.zero);
        var middle = Bone("middle", upper, new Vector3(0, -.5f, 0));
        return (upper, middle, Bone("end", middle, new Vector3(0, -.5f, 0)));
    }

    static void Wall()
    {
        // A wall whose near face is at z = 1.9, two metres tall.
        var wall = new GameObject("wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0, 1, 2);
        wall.size = new Vector3(4, 2, .2f);
    }

    [Fact]
    public void ReachLandsOnAReachableGoal()
    {
        StandIn.Reset();
        var (upper, middle, end) = Arm();
        // The goal is about 0.72 m from the shoulder, which is within the 1 m reach, so an exact
        // solution exists.
        var goal = new Vector3(.6f, -.4f, 0);
        WallSafety.Solve(upper, middle, end, goal, new Vector3(0, 0, 1));
        Assert.True(Vector3.Distance(end.position, goal) < .001f);
        // The pole at (0, 0, 1) makes the elbow bend toward +z.
        Assert.True(middle.position.z > .01f); // bent toward the pole
    }

    [Fact]
    public void ReachStopsShortOfAnUnreachableGoal()
    {
        StandIn.Reset();
        var (upper, middle, end) = Arm();
        // The goal 3 m out along x is beyond the 1 m reach, so the arm points straight at it, with
        // the elbow at 0.5 m and the end at 1 m.
        WallSafety.Solve(upper, middle, end, new Vector3(3, 0, 0), new Vector3(0, 0, 1));
        Assert.True(Vector3.Distance(end.position, new Vector3(1, 0, 0)) < .001f);
        Assert.True(Vector3.Distance(middle.position, new Vector3(.5f, 0, 0)) < .001f);
    }

    [Fact]
    public void MoveIntoAWallStopsBeforeIt()
    {
        StandIn.Reset();
        Wall();
        // The target at z 3 lies past the wall's face at 1.9.
        var end = WallSafety.Move(Vector3.zero, Quaternion.identity, new Vector3(0, 0, 3), 0);
        // The head reaches 0.57 m ahead of the feet, so the feet stop about 1.33 m out.
        Assert.InRange(end.z, 1.2f, 1.34f);
        Assert.True(WallSafety.ClearStepPose(end, Quaternion.identity));
    }

    [Fact]
    public void PoseIsClearInTheOpenAndNotInsideAWall()
    {
        StandIn.Reset();
        Wall();
        Assert.True(WallSafety.ClearPose(new Vector3(0, .02f, 0), Quaternion.identity, 0));
        // z 2 is the wall's centre, inside its 0.2 m depth.
        Assert.False(WallSafety.ClearPose(new Vector3(0, .02f, 2), Quaternion.identity, 0));
    }
}
