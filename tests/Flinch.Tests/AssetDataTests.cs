/*
 * Builds mesh and motion assets in memory with a BinaryWriter, field by field, and checks that
 * AssetData.ReadMesh and AssetData.ReadMotion read a well-formed stream back exactly and refuse
 * spoiled ones. Mesh and Motion each take an optional fault name that spoils one field and leaves
 * every other field valid. The theories pair each fault name with the InvalidDataException message
 * the reader must raise. A stream cut short inside a name must end in EndOfStreamException
 * instead.
 */
using System.IO;
using System.Linq;
using System.Text;
using Flinch.Core;

namespace Flinch.Tests;

public class AssetDataTests
{
    /// <summary>
    /// Writes the eight ASCII header bytes with no length prefix. The "header" fault writes
    /// "FLINCH06"; every other case writes "FLINCH07". The writer is returned undisposed, because
    /// disposing a BinaryWriter closes its stream by default and the tests still read that stream.
    /// </summary>
    private static BinaryWriter Start(MemoryStream s, string fault)
    {
        var w = new BinaryWriter(s);
        w.Write(Encoding.ASCII.GetBytes(fault == "header" ? "FLINCH06" : "FLINCH07"));
        return w;
    }

    /// <summary>
    /// Counts the name in UTF-8 bytes and writes that count as a 4-byte Int32. This differs from
    /// BinaryWriter.Write(string), which uses a 7-bit encoded length. For example, "root" becomes
    /// the Int32 4 followed by four bytes.
    /// </summary>
    private static void Name(BinaryWriter w, string text) { byte[] b = Encoding.UTF8.GetBytes(text); w.Write(b.Length); w.Write(b); }

    // A FLINCH07 mesh: bones "root" and "arm", one mesh "body" of three vertices and one triangle.
    // A named fault spoils one field.
    private static MemoryStream Mesh(string fault = null)
    {
        var s = new MemoryStream();
        var w = Start(s, fault);
        w.Write(fault == "bone count" ? -1 : 2);
        // Bone 0 must have parent -1. The value -2 is the "root parent" fault.
        Name(w, "root"); w.Write(fault == "root parent" ? -2 : -1);
        // Each bone carries ten rest floats: 0 to 9 here, with index 3 made infinite for the
        // "infinite rest" fault.
        for (int k = 0; k < 10; k++) { w.Write(fault == "infinite rest" && k == 3 ? float.PositiveInfinity : k); }
        // For the "name length" fault, 1025 takes the place of arm's byte count and must be
        // refused as a count. Nothing follows it, since the reader must stop there.
        if (fault == "name length") { w.Write(1025); } else { Name(w, "arm"); }
        // Arm's parent is bone 0. Writing 1, its own index, gives the "self parent" fault.
        w.Write(fault == "self parent" ? 1 : 0);
        // Arm's rest values are 10 to 19, which the layout test reads back.
        for (int k = 0; k < 10; k++) { w.Write(10f + k); }
        w.Write(fault == "mesh count" ? 33 : 1);
        Name(w, "body");
        w.Write(fault == "vertex count" ? 200_001 : 3);
        // This field counts indices, not whole triangles: three Int32 indices follow after the
        // vertices. A value of 4 must be refused.
        w.Write(fault == "triangle count" ? 4 : 3);
        for (int v = 0; v < 3; v++)
        {
            // Eight floats per vertex, each equal to v * 10 + k, so vertex 2 holds 20 to 27. The
            // "nan vertex" fault spoils all eight floats of vertex 2.
            for (int k = 0; k < 8; k++) { w.Write(fault == "nan vertex" && v == 2 ? float.NaN : v * 10f + k); }
            // Four bone indices per vertex: 0, 1, 0, 0. With only two bones, index 2 in vertex 1
            // is out of range.
            w.Write(0); w.Write(fault == "skin index" && v == 1 ? 2 : 1); w.Write(0); w.Write(0);
            // The default weights sum to exactly 1. "negative weight" still sums to 1 (1.5 - 0.5),
            // so only its sign is wrong. "weight sum" totals 1.01.
            float[] weights = fault switch
            {
                "negative weight" => new[] { 1.5f, -0.5f, 0, 0 },
                "weight sum" => new[] { 0.5f, 0.5f, 0.01f, 0 },
                _ => new[] { 0.5f, 0.25f, 0.25f, 0 }
            };
            foreach (float x in weights) { w.Write(x); }
        }
        // Three indices follow, 2, 1, 0, after the count of 3 written earlier. The fault writes 3,
        // which is one past the last of three vertices.
        w.Write(2); w.Write(fault == "index range" ? 3 : 1); w.Write(0);
        // Rewinds the stream so the reader starts at the header.
        s.Position = 0;
        return s;
    }

    // A FLINCH07 motion of one looping clip "walk" over two bones and three frames.
    private static MemoryStream Motion(string fault = null)
    {
        var s = new MemoryStream();
        var w = Start(s, fault);
        w.Write(fault == "clip count" ? 129 : 1);
        // The motion is laid out for two bones. Passing 3 to ReadMotion makes even a well-formed
        // stream a skeleton mismatch.
        w.Write(2);
        Name(w, "walk");
        w.Write(fault == "zero duration" ? 0 : fault == "nan duration" ? float.NaN : 1.5f);
        // Travel 0.75, then the loop flag, which BinaryWriter stores as a single byte.
        w.Write(0.75f); w.Write(true);
        // A single frame is refused with the duration message, not a count message.
        w.Write(fault == "one frame" ? 1 : fault == "frame count" ? 10_001 : 3);
        // Sixty sample floats for three frames over two bones; the last one becomes negative
        // infinity for the "infinite sample" fault.
        for (int i = 0; i < 60; i++) { w.Write(fault == "infinite sample" && i == 59 ? float.NegativeInfinity : i * 0.5f); }
        s.Position = 0;
        return s;
    }

    [Fact]
    public void AWellFormedMeshReadsBackInItsLayout()
    {
        var s = Mesh();
        var model = AssetData.ReadMesh(s);
        // The reader must consume the stream exactly to its end and must leave it open.
        Assert.Equal(s.Length, s.Position);
        Assert.True(s.CanRead);
        Assert.Equal(new[] { "root", "arm" }, model.Bones.Select(b => b.Name));
        Assert.Equal(new[] { -1, 0 }, model.Bones.Select(b => b.Parent));
        Assert.Equal(Enumerable.Range(10, 10).Select(k => (float)k), model.Bones[1].Rest);
        var mesh = Assert.Single(model.Meshes);
        Assert.Equal("body", mesh.Name);
        Assert.Equal(Enumerable.Range(0, 3).SelectMany(v => Enumerable.Range(0, 8).Select(k => v * 10f + k)), mesh.Vertices);
        Assert.Equal(new[] { 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0 }, mesh.Bones);
        // Skip(8) passes the four weights of vertices 0 and 1, so the third vertex's weights are
        // compared.
        Assert.Equal(new[] { 0.5f, 0.25f, 0.25f, 0 }, mesh.Weights.Skip(8));
        Assert.Equal(new[] { 2, 1, 0 }, mesh.Triangles);
    }

    [Fact]
    public void AWellFormedMotionReadsBackInItsLayout()
    {
        var s = Motion();
        var clip = Assert.Single(AssetData.ReadMotion(s, 2));
        Assert.Equal(s.Length, s.Position);
        Assert.Equal(("walk", 1.5f, 0.75f, true, 3), (clip.Name, clip.Duration, clip.Travel, clip.Loop, clip.Frames));
        Assert.Equal(Enumerable.Range(0, 60).Select(i => i * 0.5f), clip.Samples);
    }

    [Theory]
    [InlineData("header", "Flinch asset header mismatch")]
    [InlineData("bone count", "Asset count outside allowed range")]
    [InlineData("name length", "Asset count outside allowed range")]
    [InlineData("mesh count", "Asset count outside allowed range")]
    [InlineData("vertex count", "Asset count outside allowed range")]
    [InlineData("infinite rest", "Nonfinite asset data")]
    [InlineData("nan vertex", "Nonfinite asset data")]
    [InlineData("root parent", "Invalid skeleton hierarchy")]
    [InlineData("self parent", "Invalid skeleton hierarchy")]
    [InlineData("skin index", "Skin bone index invalid")]
    [InlineData("negative weight", "Negative skin weight")]
    [InlineData("weight sum", "Skin weights not normalized")]
    [InlineData("triangle count", "Triangle count invalid")]
    [InlineData("index range", "Mesh index invalid")]
    public void ASpoiledMeshIsRefused(string fault, string message)
    {
        var e = Assert.Throws<InvalidDataException>(() => AssetData.ReadMesh(Mesh(fault)));
        Assert.Equal(message, e.Message);
    }

    [Theory]
    [InlineData("header", 2, "Flinch asset header mismatch")]
    [InlineData("clip count", 2, "Asset count outside allowed range")]
    [InlineData(null, 3, "Animation skeleton mismatch")]
    [InlineData("zero duration", 2, "Animation duration invalid")]
    [InlineData("nan duration", 2, "Animation duration invalid")]
    [InlineData("one frame", 2, "Animation duration invalid")]
    [InlineData("frame count", 2, "Asset count outside allowed range")]
    [InlineData("infinite sample", 2, "Nonfinite asset data")]
    public void ASpoiledMotionIsRefused(string fault, int bones, string message)
    {
        var e = Assert.Throws<InvalidDataException>(() => AssetData.ReadMotion(Motion(fault), bones));
        Assert.Equal(message, e.Message);
    }

    [Fact]
    public void ANameCutShortIsRefused()
    {
        // MemoryStream.ToArray copies the whole buffer, whatever the current Position. The 18-byte
        // view is 8 header bytes, 4 for the bone count, 4 for the name length and 2 name bytes.
        byte[] whole = Mesh().ToArray();
        // Header, bone count, then the length of "root" and only two of its four bytes.
        Assert.Throws<EndOfStreamException>(() => AssetData.ReadMesh(new MemoryStream(whole, 0, 18)));
    }
}
