// Stand-in for Unity's rendering data (UnityEngine, UnityEngine.Rendering): Shader, Material, Texture2D,
// ImageConversion, Mesh, BoneWeight, Renderer, SkinnedMeshRenderer, MaterialPropertyBlock and Camera.
// A plain replacement so the plugin runs here: data holders only, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        // Each shader with the properties its materials have.
        internal string[] properties = Array.Empty<string>();

        public static Shader Find(string name) => Object.Live.OfType<Shader>().FirstOrDefault(s => Alive(s) && s.name == name);

        // The built-in shaders a player build carries; made once, like assets.
        internal static void CreateBuiltIn()
        {
            // Only shaders that were created can be found here; Unity's Shader.Find also finds
            // other shaders included in the build.
            if (Find("Standard")) return;
            new Shader { name = "Standard", properties = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic" } };
            new Shader { name = "Legacy Shaders/Diffuse", properties = new[] { "_Color", "_MainTex" } };
            new Shader { name = "Hidden/InternalErrorShader" };
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> pair in source.values) values[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Texture mainTexture
        {
            get => values.TryGetValue("_MainTex", out object t) ? (Texture)t : null;
            set => values["_MainTex"] = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => shader && shader.properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object c) ? (Color)c : Color.white;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();

        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The texture format and mip chain are ignored here; Unity keeps both on the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // A PNG is taken when its signature and IHDR header are there; its size comes from the header.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data is null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return tex.width > 0 && tex.height > 0;
        }

        static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public Bounds bounds { get; set; }

        // Unity refuses 16-bit indices past 65535.
        public int[] triangles
        {
            get => trianglesField;
            set
            {
                // Only the 16-bit limit is checked here; Unity also rejects indices past the
                // vertex count and an index count that is not a multiple of three.
                if (indexFormat == Rendering.IndexFormat.UInt16 && value.Any(i => i > 65535))
                    throw new ArgumentException("Mesh indices exceed the 16-bit index format.");
                trianglesField = value;
            }
        }

        int[] trianglesField = Array.Empty<int>();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;

        public Material sharedMaterial { get; set; }
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            if (block is not null) foreach (KeyValuePair<string, object> pair in block.values) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // A null block throws here, unlike Unity, where passing null clears the renderer's
            // property block.
            block = new MaterialPropertyBlock();
            foreach (KeyValuePair<string, object> pair in properties.values) block.values[pair.Key] = pair.Value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
    }

    // Projects through the camera's transform, vertical field of view and a 16:9 screen.
    public class Camera : Behaviour
    {
        /// <summary>
        /// These defaults differ from Unity's camera, which starts with a 60 degree field of view,
        /// a 0.3 near plane and a 1000 far plane.
        /// </summary>
        public float fieldOfView { get; set; } = 70f;
        public float nearClipPlane { get; set; } = .01f;
        public float farClipPlane { get; set; } = 300f;
        /// <summary>
        /// The aspect ratio is fixed here, unlike Unity, where it follows the screen or target
        /// texture.
        /// </summary>
        const float aspect = 16f / 9f;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float depth = local.z;
            float halfHeight = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * Mathf.Abs(depth);
            if (halfHeight < 1e-6f) return new Vector3(.5f, .5f, depth);
            return new Vector3(.5f + local.x / (halfHeight * aspect) * .5f, .5f + local.y / halfHeight * .5f, depth);
        }
    }
}
