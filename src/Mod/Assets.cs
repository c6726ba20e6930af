/*
 * Builds the character's rig, materials and skinned meshes from the loaded model data, then
 * animates that rig every frame. RuntimeAssets holds shared static state: Model, Clips and
 * Directory must be set before Build, LoadGazeCalibration or FlinchMotion.Sample run. Build
 * returns the bone transforms that FlinchMotion takes as Bones, and EnsureInitialized records that
 * rest pose. Each frame, Sample picks a clip from the state and speed, crossfades into it and
 * stores the previous pose. PlantFeet then reads the clip, gait phase and stored rotations from
 * Sample to pin feet with two-bone IK and keep limbs above the floor.
 */
using BepInEx;
using Flinch.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Flinch.Mod;

public static class RuntimeAssets
{
    /// <summary>
    /// Bones must be ordered so each Parent index is below the bone's own index, or negative for a
    /// root, because Build looks up parents in the array it is still filling.
    /// </summary>
    public static ModelData Model;
    public static Dictionary<string, ClipData> Clips;
    public static string Directory;
    /// <summary>
    /// Keys are "eye.L" and "eye.R", and each value is a unit vector. Calling LoadGazeCalibration
    /// again overwrites both entries.
    /// </summary>
    public static readonly Dictionary<string, Vector3> EyeAxes = new();
    /// <summary>
    /// Throws FileNotFoundException when the calibration file is absent. Each side's axis is read
    /// as three numbers from eyes.&lt;side&gt;.local_optical_axis_unity and normalized.
    /// </summary>
    public static void LoadGazeCalibration()
    {
        string path = System.IO.Path.Combine(Directory, "Gaze_Calibration.json");
        if (!File.Exists(path)) throw new FileNotFoundException("Eye optical-axis calibration is missing", path);
        var data = JObject.Parse(File.ReadAllText(path));
        foreach (string side in new[] { "L", "R" })
        {
            var axis = data["eyes"][side]["local_optical_axis_unity"];
            EyeAxes["eye." + side] = new Vector3((float)axis[0], (float)axis[1], (float)axis[2]).normalized;
        }
    }
    /// <summary>
    /// The returned array is indexed like Model.Bones. Element 0 becomes every renderer's root
    /// bone, so the model needs at least one bone.
    /// </summary>
    public static Transform[] Build(Transform parent)
    {
        var transforms = new Transform[Model.Bones.Length];
        for (int i = 0; i < transforms.Length; i++)
        {
            var b = Model.Bones[i]; var t = new GameObject(b.Name).transform;
            // Passing false keeps the rest values local to the parent instead of preserving world
            // placement.
            t.SetParent(b.Parent < 0 ? parent : transforms[b.Parent], false);
            // Each rest array holds 10 floats: position at 0–2, rotation at 3–6 and scale at 7–9.
            // Set reads that layout.
            transforms[i] = t; Set(t, b.Rest, 0);
        }
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture. The true
        // argument drops the CPU-side copy after upload.
        var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(atlas, File.ReadAllBytes(System.IO.Path.Combine(Directory, "Flinch_Albedo_2048.png")), true))
            throw new InvalidDataException("Flinch atlas failed to decode");
        atlas.name = "Flinch_Albedo"; atlas.wrapMode = TextureWrapMode.Repeat; atlas.filterMode = FilterMode.Bilinear;
        // If neither built-in shader exists, an already loaded material is copied instead. It must
        // have a shader and _MainTex, and its render queue must be below 2500, which rules out
        // transparent queues.
        var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
        Material material;
        if (shader) material = new Material(shader);
        else
        {
            var source = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m && m.shader && m.HasProperty("_MainTex") && m.renderQueue < 2500);
            if (!source) throw new InvalidOperationException("No opaque textured game shader is loaded");
            material = new Material(source);
        }
        // The queue is forced to 2000, the opaque geometry queue, even when the material was
        // copied from another queue.
        material.name = "Flinch_Opaque"; material.mainTexture = atlas; material.color = Color.white; material.renderQueue = 2000;
        // Each property is set only when the chosen shader has it, so any of the three shader
        // sources works.
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .05f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0);
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", atlas);
        if (material.HasProperty("_ColorOverlayAmount")) material.SetFloat("_ColorOverlayAmount", 0);
        // Each mesh gets its own SkinnedMeshRenderer. All of them share one material and one bone
        // array.
        foreach (var data in Model.Meshes)
        {
            // Vertices has 8 floats per vertex: position, normal, then UV. Bones and Weights have
            // 4 entries per vertex. For example, 24 floats give 3 vertices.
            int count = data.Vertices.Length / 8;
            var positions = new Vector3[count]; var normals = new Vector3[count]; var uv = new Vector2[count]; var weights = new BoneWeight[count];
            for (int v = 0; v < count; v++)
            {
                positions[v] = ReadVector3(data.Vertices, v * 8); normals[v] = ReadVector3(data.Vertices, v * 8 + 3); uv[v] = new Vector2(data.Vertices[v * 8 + 6], data.Vertices[v * 8 + 7]);
                weights[v] = new BoneWeight { boneIndex0 = data.Bones[v * 4], boneIndex1 = data.Bones[v * 4 + 1], boneIndex2 = data.Bones[v * 4 + 2], boneIndex3 = data.Bones[v * 4 + 3],
                    weight0 = data.Weights[v * 4], weight1 = data.Weights[v * 4 + 1], weight2 = data.Weights[v * 4 + 2], weight3 = data.Weights[v * 4 + 3] };
            }
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit indices.
            var mesh = new Mesh { name = data.Name, indexFormat = count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.vertices = positions; mesh.normals = normals; mesh.uv = uv; mesh.boneWeights = weights; mesh.triangles = data.Triangles;
            // Bind poses are taken from the rest pose that was just applied, and expressed
            // relative to parent. That matches the renderer, which sits under parent with an
            // identity local transform.
            mesh.bindposes = transforms.Select(b => b.worldToLocalMatrix * parent.localToWorldMatrix).ToArray(); mesh.RecalculateBounds();
            var renderer = new GameObject(data.Name).AddComponent<SkinnedMeshRenderer>();
            renderer.transform.SetParent(parent, false); renderer.sharedMesh = mesh; renderer.bones = transforms; renderer.rootBone = transforms[0];
            renderer.sharedMaterial = material; renderer.updateWhenOffscreen = true;
            // The fixed box is 3.2 units on each side, centred 1.1 up.
            renderer.localBounds = new Bounds(new Vector3(0, 1.1f, 0), new Vector3(3.2f, 3.2f, 3.2f));
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; renderer.receiveShadows = true;
        }
        return transforms;
    }
    public static Vector3 ReadVector3(float[] a, int i) => new(a[i], a[i + 1], a[i + 2]);
    public static Quaternion ReadQuaternion(float[] a, int i) => new(a[i], a[i + 1], a[i + 2], a[i + 3]);
    /// <summary>
    /// Rotation is read as x, y, z, w at offset+3, and scale at offset+7, matching the 10-float
    /// bone record.
    /// </summary>
    public static void Set(Transform t, float[] a, int offset) { t.localPosition = ReadVector3(a, offset); t.localRotation = ReadQuaternion(a, offset + 3); t.localScale = ReadVector3(a, offset + 7); }
}

/// <summary>
/// Samples the current animation clip onto the bones, then applies foot planting, floor clearance
/// and hand lifting on top of the sampled pose.
/// </summary>
public sealed class FlinchMotion : MonoBehaviour
{
    public Transform[] Bones; public Transform Visual; public State State;
    public readonly Dictionary<string, Transform> Map = new();
    /// <summary>
    /// cycle is the clip time in seconds. blendAge is the time since the last clip switch.
    /// filteredSpeed is the smoothed speed from DistanceMoved.
    /// </summary>
    private float cycle, blendAge, filteredSpeed; private string current = ""; private bool previousBackwards;
    private readonly StrideClock stride = new();
    /// <summary>
    /// This class writes only GaitPhase among these fields. The others are inputs: DistanceMoved is
    /// distance per Sample call, and LowCoverWeight (0–1) bends the leg targets.
    /// </summary>
    public float StateTime, Panic, DistanceMoved, GaitPhase, LowCoverWeight;
    public bool Backwards;
    public string UnplantedFoot;
    public bool LowCover => LowCoverWeight > .005f;
    public int AttackVariant;
    private float coverFloorRecovery;
    private CoverLegClearance lowLegSafety;
    public readonly ArmAvoidance[] Avoidance = { new(), new() };
    private readonly bool[] planted = new bool[2];
    /// <summary>
    /// Index 0 is the left side and 1 is the right, as in the other per-side arrays.
    /// </summary>
    private readonly Vector3[] anchors = new Vector3[2];
    private readonly Quaternion[] footRotations = new Quaternion[2];
    private readonly bool[] releasing = new bool[2];
    /// <summary>
    /// basePosition and baseRotation hold the last pose Sample wrote. fromPosition and fromRotation
    /// hold the pose a crossfade starts from. The previous* arrays record the pose from before the
    /// latest Sample.
    /// </summary>
    private Vector3[] fromPosition, basePosition, previousWorldPosition;
    private Quaternion[] fromRotation, baseRotation, previousPose, previousWorldRotation;
    private readonly Quaternion[] soleRotations = new Quaternion[2];
    private readonly float[] plantWeights = new float[2];
    private bool initialized;
    public string ClipName => current;
    private void Awake() => EnsureInitialized();
    /// <summary>
    /// Runs once. It throws on an empty skeleton, a destroyed bone, a missing head, or duplicate
    /// bone names, because Dictionary.Add rejects repeated keys.
    /// </summary>
    public void EnsureInitialized()
    {
        if (initialized) return;
        if (Bones == null || Bones.Length == 0) throw new InvalidOperationException("Flinch skeleton is missing");
        Map.Clear();
        foreach (var bone in Bones) { if (!bone) throw new InvalidOperationException("Flinch skeleton contains a missing bone"); Map.Add(bone.name, bone); }
        if (!Map.ContainsKey("head")) throw new InvalidOperationException("Flinch skeleton is missing head");
        fromPosition = new Vector3[Bones.Length];
        fromRotation = new Quaternion[Bones.Length];
        basePosition = new Vector3[Bones.Length];
        baseRotation = new Quaternion[Bones.Length];
        previousPose = new Quaternion[Bones.Length];
        previousWorldPosition = new Vector3[Bones.Length];
        previousWorldRotation = new Quaternion[Bones.Length];
        // The pose at initialization becomes the first crossfade source.
        for (int i = 0; i < Bones.Length; i++) { basePosition[i] = Bones[i].localPosition; baseRotation[i] = Bones[i].localRotation; }
        var model = Visual ? Visual.parent : transform;
        // Stores each foot's rotation relative to the model. ConstrainCoverFloor later tilts this
        // rotation onto sloped ground.
        for (int side = 0; side < 2; side++)
            if (Map.TryGetValue("foot." + (side == 0 ? "L" : "R"), out Transform foot))
                soleRotations[side] = Quaternion.Inverse(model.rotation) * foot.rotation;
        initialized = true;
    }
    public void Sample(float dt)
    {
        for (int i = 0; i < Bones.Length; i++) { previousPose[i] = Bones[i].localRotation; previousWorldPosition[i] = Bones[i].position; previousWorldRotation[i] = Bones[i].rotation; }
        // Exponential smoothing toward the measured speed. At dt = 1/60 the factor is 1 − e^−0.15
        // ≈ 0.14. A dt of 0 targets zero speed with a factor of zero.
        filteredSpeed = Mathf.Lerp(filteredSpeed, dt > 0 ? DistanceMoved / dt : 0, 1 - Mathf.Exp(-dt * 9));
        bool moving = filteredSpeed > .035f;
        string wanted = State switch
        {
            State.Patrol => moving ? "Walk" : "Idle",
            State.Retreat => moving ? "Walk" : "Idle",
            State.Observe => moving ? "Walk" : "Observe",
            State.Stalk => moving ? "Walk" : "Idle",
            State.Startle => "Startle",
            State.Panic => Panic < 6 ? "Panic_Low" : Panic < 12 ? "Panic_Mid" : "Panic_High",
            State.RageTransition => "RageTransition",
            State.Chase => moving ? "Sprint" : "Idle",
            State.Attack or State.InspectUnder or State.LookUnder or State.UnderAttack => "Observe",
            State.Exhausted => "Exhausted",
            State.Stunned => "Stunned",
            State.Dead => "Death",
            _ => "CalmDown"
        };
        // RoamBurst has no switch case. It plays RageTransition for the first .55 s, then Sprint.
        if (State == State.RoamBurst) wanted = StateTime < .55f ? "RageTransition" : "Sprint";
        // Hysteresis: speed must exceed 3.2 to start sprinting but only stay above 2.5 to keep
        // sprinting. At 2.8, Walk stays Walk and Sprint stays Sprint.
        if (wanted == "Walk" && (filteredSpeed > 3.2f || current == "Sprint" && filteredSpeed > 2.5f)) wanted = "Sprint";
        // A clip change or a direction flip restarts the crossfade from the last shown pose and
        // resets the clip time.
        if (current != wanted || previousBackwards != Backwards)
        {
            for (int i = 0; i < Bones.Length; i++)
            {
                fromPosition[i] = basePosition[i];
                fromRotation[i] = baseRotation[i];
            }
            current = wanted; previousBackwards = Backwards; cycle = 0; blendAge = 0;
        }
        // Throws if Clips lacks the chosen name.
        var clip = RuntimeAssets.Clips[wanted]; blendAge += dt;
        // Clips that travel are driven by distance through the stride clock, not by time. Moving
        // backwards mirrors the phase, so 0.25 becomes 0.75.
        if (clip.Travel > 0)
        {
            stride.Advance(DistanceMoved, clip.Travel);
            GaitPhase = Backwards ? (1 - stride.Phase) % 1 : stride.Phase;
            cycle = GaitPhase * clip.Duration;
        }
        else cycle = StateTime;
        // Looping clips wrap around. One-shot clips hold their final frame.
        float local = clip.Loop ? cycle % clip.Duration : Mathf.Min(cycle, clip.Duration);
        float sampleFloat = local / clip.Duration * (clip.Frames - 1);
        // The clamp keeps the next frame in range. With 31 frames at the clip's end, sampleFloat
        // is 30, index is 29 and blend is 1, which gives the last frame exactly. Clips need at
        // least two frames.
        int index = Math.Min((int)sampleFloat, clip.Frames - 2); float blend = sampleFloat - index;
        // The crossfade completes after .16 s.
        float enter = Mathf.SmoothStep(0, 1, blendAge / .16f);
        for (int b = 0; b < Bones.Length; b++)
        {
            // Samples are frame-major: each frame holds Bones.Length records of 10 floats. o1 is
            // the same bone in the next frame.
            int o0 = (index * Bones.Length + b) * 10, o1 = o0 + Bones.Length * 10;
            var position = Vector3.Lerp(RuntimeAssets.ReadVector3(clip.Samples, o0), RuntimeAssets.ReadVector3(clip.Samples, o1), blend);
            var rotation = Quaternion.Slerp(RuntimeAssets.ReadQuaternion(clip.Samples, o0 + 3), RuntimeAssets.ReadQuaternion(clip.Samples, o1 + 3), blend);
            Bones[b].localPosition = Vector3.Lerp(fromPosition[b], position, enter);
            Bones[b].localRotation = Quaternion.Slerp(fromRotation[b], rotation, enter);
            basePosition[b] = Bones[b].localPosition;
            baseRotation[b] = Bones[b].localRotation;
        }
    }
    /// <summary>
    /// A bone outside Bones gives index −1, which throws.
    /// </summary>
    public Quaternion PreviousRotation(Transform bone) => previousPose[Array.IndexOf(Bones, bone)];
    public Vector3 PreviousPosition(Transform bone) => previousWorldPosition[Array.IndexOf(Bones, bone)];
    public Quaternion PreviousWorldRotation(Transform bone) => previousWorldRotation[Array.IndexOf(Bones, bone)];
    /// <summary>
    /// Pass a negative dt to use Time.deltaTime.
    /// </summary>
    public void PlantFeet(float dt = -1)
    {
        if (dt < 0) dt = Time.deltaTime;
        bool combatPose = State == State.Attack || State == State.InspectUnder || State == State.LookUnder || State == State.UnderAttack;
        // Floor recovery stays at 1 during the four combat poses, then counts down for one second
        // afterwards.
        coverFloorRecovery = combatPose ? 1 : Mathf.Max(0, coverFloorRecovery - dt);
        // These states release both feet immediately, with no fade.
        if (State == State.Startle || State == State.Stunned || State == State.Dead || State == State.RageTransition)
        {
            planted[0] = planted[1] = releasing[0] = releasing[1] = false;
            plantWeights[0] = plantWeights[1] = 0;
            return;
        }
        // Feet only cycle while a travelling clip is actually moving. Otherwise both feet want to
        // stay planted.
        var clip = RuntimeAssets.Clips[current]; bool moving = clip.Travel > 0 && filteredSpeed > .035f;
        // This is the fraction of each gait cycle a foot stays planted. It is shorter when
        // sprinting.
        float plantFraction = current == "Sprint" ? .46f : .62f;
        for (int side = 0; side < 2; side++)
        {
            // The right foot runs half a cycle behind the left. At GaitPhase .7 while walking, the
            // left foot (.7 ≥ .62) swings and the right (.2) is planted.
            string s = side == 0 ? "L" : "R"; var foot = Map["foot." + s]; float phase = (GaitPhase + side * .5f) % 1;
            if (s == UnplantedFoot)
            {
                planted[side] = releasing[side] = false;
                plantWeights[side] = 0;
                continue;
            }
            bool wantsPlant = !moving || phase < plantFraction;
            // A plant is released when the phase ends or the animated foot has drifted more than
            // .4 from its anchor.
            if (planted[side] && (!wantsPlant || Vector3.Distance(anchors[side], foot.position) > .4f)) releasing[side] = true;
            // Releasing ends only once the weight has faded out, so a foot cannot replant
            // mid-fade.
            if (releasing[side] && plantWeights[side] < .001f) { planted[side] = false; releasing[side] = false; }
            if (wantsPlant && !planted[side] && !releasing[side])
            {
                (anchors[side], footRotations[side]) = (foot.position, foot.rotation);
                // A new anchor uses the current foot pose. It snaps .16 above ground only if the
                // ray hits a surface whose normal y is above .6, meaning not too steep.
                if (WorldQueries.Raycast(foot.position + Vector3.up * .4f, Vector3.down, .9f, out RaycastHit hit) && hit.normal.y > .6f)
                {
                    anchors[side].y = hit.point.y + .16f;
                    footRotations[side] = Quaternion.FromToRotation(Vector3.up, hit.normal) * foot.rotation;
                }
                planted[side] = true;
            }
            // The weight rises at 12 per second and falls at 9 per second while releasing, so a
            // full release takes about .11 s.
            plantWeights[side] = Mathf.MoveTowards(plantWeights[side], wantsPlant && planted[side] && !releasing[side] ? 1 : 0, dt * (releasing[side] ? 9 : 12));
            if (!planted[side] || plantWeights[side] < .001f) continue;
            var model = Visual.parent;
            // The knee hint sits in front of the thigh normally. In low cover it moves behind and
            // further out to the side.
            Vector3 knee = Map["thigh." + s].position + model.forward * Mathf.Lerp(.6f, -.65f, LowCoverWeight) +
                           model.right * (side == 0 ? -1 : 1) * Mathf.Lerp(.12f, .35f, LowCoverWeight);
            var thigh = Map["thigh." + s]; var shin = Map["shin." + s];
            var beforeThigh = thigh.rotation; var beforeShin = shin.rotation; var beforeFoot = foot.rotation;
            // The IK target is interpolated from the animated foot to the anchor. The solved
            // rotations are then blended again by the same weight.
            WallSafety.Solve(thigh, shin, foot, Vector3.Lerp(foot.position, anchors[side], plantWeights[side]), knee);
            var solvedThigh = thigh.rotation; var solvedShin = shin.rotation;
            thigh.rotation = Quaternion.Slerp(beforeThigh, solvedThigh, plantWeights[side]);
            shin.rotation = Quaternion.Slerp(beforeShin, solvedShin, plantWeights[side]);
            foot.rotation = Quaternion.Slerp(beforeFoot, footRotations[side], plantWeights[side]);
        }
        if (coverFloorRecovery > 0)
        {
            // Outside combat poses, each leg bone may turn at most 360° per second from its
            // pre-sample rotation, which is 6° at 60 fps.
            if (!combatPose) foreach (string side in new[] { "L", "R" }) foreach (string limb in new[] { "thigh.", "shin.", "foot." })
            {
                var bone = Map[limb + side];
                bone.localRotation = Quaternion.RotateTowards(PreviousRotation(bone), bone.localRotation, 360 * dt);
            }
            ConstrainCoverFloor();
            if (LowCover || lowLegSafety != null)
            {
                // The clearance helper is created on first low cover. After that it keeps being
                // applied whenever recovery is active, even after low cover ends.
                lowLegSafety ??= new CoverLegClearance(this);
                lowLegSafety.Apply(dt);
            }
        }
    }

    private void ConstrainCoverFloor()
    {
        var model = Visual.parent;
        for (int side = 0; side < 2; side++)
        {
            string s = side == 0 ? "L" : "R";
            var foot = Map["foot." + s];
            RaycastHit walking = default;
            bool hasWalking = false;
            // Keeps the highest walkable hit no more than .35 above the model origin, skipping
            // self and player-owned colliders. The ray spans from .8 above the foot to 1.0 below
            // it.
            foreach (var candidate in Physics.RaycastAll(foot.position + Vector3.up * .8f, Vector3.down, 1.8f, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
                if (candidate.normal.y > .6f && candidate.point.y <= model.position.y + .35f &&
                    !WorldQueries.Self(candidate.collider) && !WorldQueries.PlayerOwner(candidate.collider) &&
                    (!hasWalking || candidate.point.y > walking.point.y)) { walking = candidate; hasWalking = true; }
            if (!hasWalking) continue;
            float minimum = State == State.Attack ? .22f : .18f;
            // Clearance is measured before any lift below, so the sole tilt uses the original gap.
            float clearance = foot.position.y - walking.point.y;
            if (clearance < minimum)
            {
                var thigh = Map["thigh." + s]; var shin = Map["shin." + s];
                var target = foot.position; target.y = walking.point.y + minimum;
                // Lifts the foot straight up to the minimum height, using the same knee hint as
                // planting but slightly narrower.
                WallSafety.Solve(thigh, shin, foot, target,
                    thigh.position + model.forward * Mathf.Lerp(.6f, -.65f, LowCoverWeight) + model.right * (side == 0 ? -1 : 1) * Mathf.Lerp(.15f, .35f, LowCoverWeight));
            }
            // In Attack, the tilt fades smoothly from full at minimum to none at .32. Clearance
            // .27 gives InverseLerp .5, SmoothStep .5, under .5. Other states tilt fully only
            // below minimum.
            float under = State == State.Attack
                ? 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(minimum, .32f, clearance))
                : clearance < minimum ? 1 : 0;
            if (under > 0)
            {
                // The foot's initial orientation relative to the model is rotated onto the ground
                // normal.
                var desired = Quaternion.FromToRotation(Vector3.up, walking.normal) * model.rotation * soleRotations[side];
                foot.rotation = Quaternion.Slerp(foot.rotation, desired, under);
            }
        }

        foreach (string side in new[] { "L", "R" })
        {
            var upper = Map["upper_arm." + side]; var forearm = Map["forearm." + side]; var hand = Map["hand." + side];
            float lowestHandY = hand.position.y;
            // The lowest point is taken over the hand and the 03 bone of fingers 1 to 3.
            for (int i = 1; i <= 3; i++) lowestHandY = Mathf.Min(lowestHandY, Map["finger_" + i + ".03." + side].position.y);
            RaycastHit walking = default;
            bool hasWalking = false;
            foreach (var candidate in Physics.RaycastAll(hand.position + Vector3.up * .8f, Vector3.down, 2, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
                if (candidate.normal.y > .6f && candidate.point.y <= model.position.y + .35f &&
                    !WorldQueries.Self(candidate.collider) && !WorldQueries.PlayerOwner(candidate.collider) &&
                    (!hasWalking || candidate.point.y > walking.point.y)) { walking = candidate; hasWalking = true; }
            // Hands whose lowest point is at least .04 above the floor are left alone.
            if (!hasWalking || lowestHandY >= walking.point.y + .04f) continue;
            // Raises the hand so its lowest point sits .075 above the floor. For example, a
            // fingertip .02 below the floor lifts the hand by .095.
            var target = hand.position + Vector3.up * (walking.point.y + .075f - lowestHandY);
            // The elbow hint points outward to the side and slightly forward.
            WallSafety.Solve(upper, forearm, hand, target,
                upper.position + model.right * (side == "L" ? -.6f : .6f) + model.forward * .1f);
        }
    }
}
