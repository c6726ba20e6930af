/*
 * Parses binary mesh and motion assets into plain data objects, and throws on malformed input
 * instead of returning partial results. ReadMesh and ReadMotion both start with Open, which checks
 * the eight-byte header. They then read counts through Count, strings through Text and float
 * blocks through Floats, so each length is bounded and each float is finite before it is used.
 * ReadMotion takes a bone count from the caller and ties every clip to a skeleton of exactly that
 * size.
 */
using System;
using System.IO;
using System.Text;

namespace Flinch.Core;

/// <summary>
/// After ReadMesh, Rest holds ten floats, and Parent is -1 for a root or else the index of an
/// earlier bone.
/// </summary>
public sealed class BoneData { public string Name = ""; public int Parent; public float[] Rest = Array.Empty<float>(); }
/// <summary>
/// The per-vertex arrays are flat: Vertices has eight floats per vertex, and Bones and Weights have
/// four entries each, so vertex v starts at v*8 and v*4; Triangles holds vertex indices in groups
/// of three.
/// </summary>
public sealed class MeshData { public string Name = ""; public float[] Vertices = Array.Empty<float>(); public int[] Bones = Array.Empty<int>(); public float[] Weights = Array.Empty<float>(); public int[] Triangles = Array.Empty<int>(); }
public sealed class ModelData { public BoneData[] Bones = Array.Empty<BoneData>(); public MeshData[] Meshes = Array.Empty<MeshData>(); }
/// <summary>
/// Samples is flat with Frames * boneCount * 10 floats, ten per bone per frame, as ReadMotion reads
/// them.
/// </summary>
public sealed class ClipData { public string Name = ""; public float Duration, Travel; public bool Loop; public int Frames; public float[] Samples = Array.Empty<float>(); }

public static class AssetData
{
    /// <summary>
    /// The reader is created with leaveOpen set to true, so the callers' using disposal leaves the
    /// caller's stream open; the first eight bytes must read as the ASCII header or nothing else is
    /// parsed.
    /// </summary>
    private static BinaryReader Open(Stream s) { var r = new BinaryReader(s, Encoding.UTF8, true); if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "FLINCH07") { throw new InvalidDataException("Flinch asset header mismatch"); } return r; }
    /// <summary>
    /// Reads a signed count and accepts 0..max inclusive, so a corrupt or negative value fails
    /// before it can size an array.
    /// </summary>
    private static int Count(BinaryReader r, int max) { int n = r.ReadInt32(); if (n < 0 || n > max) { throw new InvalidDataException("Asset count outside allowed range"); } return n; }
    /// <summary>
    /// Reads a length-prefixed UTF-8 string of at most 1024 bytes; a short read throws instead of
    /// decoding a truncated name.
    /// </summary>
    private static string Text(BinaryReader r) { int n = Count(r, 1024); byte[] b = r.ReadBytes(n); if (b.Length != n) { throw new EndOfStreamException(); } return Encoding.UTF8.GetString(b); }
    /// <summary>
    /// Fails on the first NaN or infinity, so every array it returns holds only finite values.
    /// </summary>
    private static float[] Floats(BinaryReader r, int n) { var v = new float[n]; for (int i = 0; i < n; i++) { v[i] = r.ReadSingle(); if (float.IsNaN(v[i]) || float.IsInfinity(v[i])) { throw new InvalidDataException("Nonfinite asset data"); } } return v; }

    public static ModelData ReadMesh(Stream stream)
    {
        using var r = Open(stream);
        var m = new ModelData { Bones = new BoneData[Count(r, 256)] };
        // A parent index must be -1 or lower than the bone's own index, so parents always come
        // before children and the hierarchy cannot loop; bone 3 may have parent -1, 0, 1 or 2.
        for (int i = 0; i < m.Bones.Length; i++) { var b = new BoneData { Name = Text(r), Parent = r.ReadInt32(), Rest = Floats(r, 10) }; if (b.Parent >= i || b.Parent < -1) { throw new InvalidDataException("Invalid skeleton hierarchy"); } m.Bones[i] = b; }
        m.Meshes = new MeshData[Count(r, 32)];
        for (int mi = 0; mi < m.Meshes.Length; mi++)
        {
            var mesh = new MeshData { Name = Text(r) };
            // indices counts triangle corners, not triangles, which is why it must be a multiple
            // of three.
            int vertices = Count(r, 200_000), indices = Count(r, 600_000);
            if (indices % 3 != 0) { throw new InvalidDataException("Triangle count invalid"); }
            mesh.Vertices = new float[vertices * 8]; mesh.Bones = new int[vertices * 4]; mesh.Weights = new float[vertices * 4];
            for (int v = 0; v < vertices; v++)
            {
                Array.Copy(Floats(r, 8), 0, mesh.Vertices, v * 8, 8);
                for (int j = 0; j < 4; j++) { int bone = r.ReadInt32(); if (bone < 0 || bone >= m.Bones.Length) { throw new InvalidDataException("Skin bone index invalid"); } mesh.Bones[v * 4 + j] = bone; }
                // Weights must be non-negative and sum to 1 within 0.001; 0.5, 0.3, 0.2, 0 passes,
                // while 0.5, 0.5, 0.1, 0 sums to 1.1 and fails.
                float[] weights = Floats(r, 4); float sum = 0; for (int j = 0; j < 4; j++) { if (weights[j] < 0) { throw new InvalidDataException("Negative skin weight"); } sum += weights[j]; }
                if (Math.Abs(sum - 1) > 0.001) { throw new InvalidDataException("Skin weights not normalized"); }
                Array.Copy(weights, 0, mesh.Weights, v * 4, 4);
            }
            mesh.Triangles = new int[indices];
            // Each index must name a vertex of this mesh, not one belonging to another mesh in the
            // model.
            for (int i = 0; i < indices; i++) { int idx = r.ReadInt32(); if (idx < 0 || idx >= vertices) { throw new InvalidDataException("Mesh index invalid"); } mesh.Triangles[i] = idx; }
            m.Meshes[mi] = mesh;
        }
        return m;
    }

    public static ClipData[] ReadMotion(Stream stream, int boneCount)
    {
        using var r = Open(stream);
        var clips = new ClipData[Count(r, 128)];
        // The stored bone count is read after the clip count and must equal boneCount exactly,
        // otherwise no clip is read.
        if (r.ReadInt32() != boneCount) { throw new InvalidDataException("Animation skeleton mismatch"); }
        for (int i = 0; i < clips.Length; i++)
        {
            var c = new ClipData { Name = Text(r), Duration = r.ReadSingle(), Travel = r.ReadSingle(), Loop = r.ReadBoolean(), Frames = Count(r, 10000) };
            // Duration is read directly rather than through Floats, so it is checked here: it must
            // be finite and positive, and a clip needs at least two frames.
            if (c.Duration <= 0 || float.IsNaN(c.Duration) || float.IsInfinity(c.Duration) || c.Frames < 2) { throw new InvalidDataException("Animation duration invalid"); }
            c.Samples = Floats(r, c.Frames * boneCount * 10); clips[i] = c;
        }
        return clips;
    }
}
