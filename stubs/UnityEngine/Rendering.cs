// Stand-in for the Unity engine (UnityEngine): plain meshes, renderers, materials, shaders, textures and particle counters (nothing is drawn) for running the plugin without Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat
{
    RGBA32 = 4
}

public sealed class Mesh : Object
{
    internal Vector3[] vertexData = new Vector3[0];
    internal List<int[]> subMeshes = new List<int[]> { new int[0] };
    Vector3[] normalData = new Vector3[0];
    Vector2[] uvData = new Vector2[0];

    /// <summary>
    /// Stored only: unlike Unity, which logs an error when a UInt16 mesh is given more than 65535
    /// vertices, this stub takes any vertex count in either format.
    /// </summary>
    public IndexFormat indexFormat { get; set; }
    public Bounds bounds { get; set; }
    public bool isReadable { get; private set; } = true;
    public int vertexCount => vertexData.Length;

    // Setting vertices recalculates bounds, like Unity's default mesh update flags.
    public Vector3[] vertices
    {
        get => Read(vertexData, "vertices");
        set => SetVertices(value);
    }

    public Vector3[] normals
    {
        get => Read(normalData, "normals");
        set => normalData = Copy(value);
    }

    public Vector2[] uv
    {
        get => Read(uvData, "uv");
        set => uvData = Copy(value);
    }

    // All sub-meshes one after another; setting replaces them with one and recalculates bounds.
    public int[] triangles
    {
        get
        {
            var all = new List<int>();
            foreach (int[] part in subMeshes) all.AddRange(part);
            return Read(all.ToArray(), "triangles");
        }
        // No range check here, unlike Unity, which rejects indices that point past the vertex
        // array with an error; any index values are stored as given.
        set
        {
            subMeshes = new List<int[]> { Copy(value) };
            RecalculateBounds();
        }
    }

    public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices.ToArray());

    public void SetVertices(Vector3[] inVertices)
    {
        vertexData = Copy(inVertices);
        RecalculateBounds();
    }

    /// <summary>
    /// As with the triangles setter, indices are not checked against the vertex count the way Unity
    /// checks them. Only sub-mesh 0 exists unless CombineMeshes made more.
    /// </summary>
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
    {
        if (submesh < 0 || submesh >= subMeshes.Count)
        {
            Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
            return;
        }
        int[] indices = Copy(triangles);
        for (int i = 0; i < indices.Length; i++) indices[i] += baseVertex;
        subMeshes[submesh] = indices;
        if (calculateBounds) RecalculateBounds();
    }

    public void RecalculateBounds()
    {
        if (vertexData.Length == 0)
        {
            bounds = default;
            return;
        }
        var box = new Bounds(vertexData[0], Vector3.zero);
        foreach (Vector3 vertex in vertexData) box.Encapsulate(vertex);
        bounds = box;
    }

    /// <summary>
    /// Source meshes are read even when isReadable is false, where Unity refuses to combine them
    /// with an error. Only positions, normals and the first UV set are merged; tangents, colors and
    /// other channels that Unity carries over are dropped.
    /// </summary>
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var parts = new List<int[]>();
        var merged = new List<int>();
        bool anyNormals = false, anyUvs = false;
        foreach (CombineInstance instance in combine)
        {
            Mesh mesh = instance.mesh;
            if (!mesh) continue;
            int offset = vertices.Count;
            Matrix4x4 matrix = instance.transform;
            for (int i = 0; i < mesh.vertexData.Length; i++)
            {
                vertices.Add(useMatrices ? matrix.MultiplyPoint3x4(mesh.vertexData[i]) : mesh.vertexData[i]);
                bool hasNormal = mesh.normalData.Length == mesh.vertexData.Length;
                Vector3 normal = hasNormal ? mesh.normalData[i] : Vector3.zero;
                normals.Add(useMatrices && hasNormal ? matrix.MultiplyVector(normal).normalized : normal);
                uvs.Add(mesh.uvData.Length == mesh.vertexData.Length ? mesh.uvData[i] : default);
            }
            anyNormals |= mesh.normalData.Length > 0;
            anyUvs |= mesh.uvData.Length > 0;
            int[] source = instance.subMeshIndex >= 0 && instance.subMeshIndex < mesh.subMeshes.Count
                ? mesh.subMeshes[instance.subMeshIndex] : new int[0];
            var indices = new int[source.Length];
            for (int i = 0; i < source.Length; i++) indices[i] = source[i] + offset;
            if (mergeSubMeshes) merged.AddRange(indices);
            else parts.Add(indices);
        }
        vertexData = vertices.ToArray();
        normalData = anyNormals ? normals.ToArray() : new Vector3[0];
        uvData = anyUvs ? uvs.ToArray() : new Vector2[0];
        subMeshes = mergeSubMeshes || parts.Count == 0 ? new List<int[]> { merged.ToArray() } : parts;
        RecalculateBounds();
    }

    /// <summary>
    /// Only clears isReadable: nothing goes to a GPU and the vertex data stays held, whereas Unity
    /// frees the mesh's CPU copy.
    /// </summary>
    public void UploadMeshData(bool markNoLongerReadable)
    {
        if (markNoLongerReadable) isReadable = false;
    }

    internal override Object CloneObject()
    {
        var copy = (Mesh)base.CloneObject();
        copy.subMeshes = new List<int[]>();
        foreach (int[] part in subMeshes) copy.subMeshes.Add(Copy(part));
        copy.isReadable = true;
        return copy;
    }

    // Like Unity, the CPU data of a non-readable mesh cannot be read back.
    T[] Read<T>(T[] data, string what)
    {
        if (isReadable) return Copy(data);
        Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false)");
        return new T[0];
    }

    static T[] Copy<T>(T[] data) => data == null ? new T[0] : (T[])data.Clone();
}

public struct CombineInstance
{
    public Mesh mesh { get; set; }
    public int subMeshIndex { get; set; }
    public Matrix4x4 transform { get; set; }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    Material[] materialList = new Material[0];

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;

    public Material sharedMaterial
    {
        get => materialList.Length > 0 ? materialList[0] : null;
        set => materialList = new[] { value };
    }

    public Material[] sharedMaterials
    {
        get => (Material[])materialList.Clone();
        set => materialList = value == null ? new Material[0] : (Material[])value.Clone();
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
}

public class LineRenderer : Renderer
{
    Vector3[] points = { Vector3.zero, Vector3.forward };

    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;

    public int positionCount
    {
        get => points.Length;
        set => Array.Resize(ref points, Math.Max(value, 0));
    }

    public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
    {
        ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor" },
        ["Custom/Piece"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_Cull", "_BumpMap" },
        ["Sprites/Default"] = new[] { "_Color", "_MainTex" }
    };

    static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
    internal HashSet<string> propertyNames;

    // The shared shader for a built-in name, or null.
    public static Shader Find(string name)
    {
        if (name == null || !builtIn.TryGetValue(name, out string[] properties)) return null;
        if (!loaded.TryGetValue(name, out Shader shader) || !shader)
        {
            loaded[name] = shader = new Shader { name = name, propertyNames = new HashSet<string>(properties) };
        }
        return shader;
    }
}

public class Material : Object
{
    Dictionary<string, float> floats = new Dictionary<string, float>();
    Dictionary<string, Color> colors = new Dictionary<string, Color>();
    Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

    public Material(Shader shader)
    {
        this.shader = shader;
        if (HasProperty("_Color")) colors["_Color"] = Color.white;
    }

    public Shader shader { get; set; }

    public Color color
    {
        get => GetColor("_Color");
        set => SetColor("_Color", value);
    }

    public Texture mainTexture
    {
        get => GetTexture("_MainTex");
        set => SetTexture("_MainTex", value);
    }

    public bool HasProperty(string name) => shader is not null && shader.propertyNames.Contains(name);
    public void SetFloat(string name, float value) => floats[name] = value;
    public void SetColor(string name, Color value) => colors[name] = value;
    public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : Color.clear;
    public void SetTexture(string name, Texture value) => textures[name] = value;
    public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;

    internal override Object CloneObject()
    {
        var copy = (Material)base.CloneObject();
        copy.CopyProperties(this);
        return copy;
    }

    void CopyProperties(Material source)
    {
        floats = new Dictionary<string, float>(source.floats);
        colors = new Dictionary<string, Color>(source.colors);
        textures = new Dictionary<string, Texture>(source.textures);
    }
}

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public int anisoLevel { get; set; } = 1;
}

public class Texture2D : Texture
{
    /// <summary>
    /// Format and mip chain are ignored and no pixels are stored, unlike Unity, which allocates the
    /// texture's pixel data.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
    }
}

public static class ImageConversion
{
    static readonly byte[] pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    // Reads only the PNG header: the size comes from IHDR; no pixels are decoded.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        if (tex is null || data == null || data.Length < 24) return false;
        for (int i = 0; i < pngSignature.Length; i++)
        {
            if (data[i] != pngSignature[i]) return false;
        }
        if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
        int width = BigEndian(data, 16), height = BigEndian(data, 20);
        if (width <= 0 || height <= 0) return false;
        tex.width = width;
        tex.height = height;
        return true;
    }

    static int BigEndian(byte[] data, int offset) => data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
}

public sealed class Sprite : Object
{
}

public sealed class ParticleSystem : Component
{
    bool emissionEnabled = true;
    float rateOverTime = 10f;
    [NonSerialized] int count;

    public int particleCount => count;
    public bool isPlaying { get; private set; } = true;
    public EmissionModule emission => new EmissionModule(this);

    public void Clear(bool withChildren)
    {
        if (!withChildren) count = 0;
        else foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true)) system.count = 0;
    }

    internal override void OnAttach() => Engine.ParticleSystems.Add(this);
    internal override void OnDetach() => Engine.ParticleSystems.Remove(this);

    // Emits rate * dt particles a frame (at least one), up to Unity's default cap of 1000.
    internal void Advance(float deltaTime)
    {
        if (!isPlaying || !emissionEnabled || rateOverTime <= 0f || !gameObject.activeInHierarchy) return;
        count = Math.Min(1000, count + Math.Max(1, (int)Math.Ceiling(rateOverTime * deltaTime)));
    }

    public struct EmissionModule
    {
        readonly ParticleSystem system;

        internal EmissionModule(ParticleSystem system)
        {
            this.system = system;
        }

        public bool enabled
        {
            get => system.emissionEnabled;
            set => system.emissionEnabled = value;
        }
    }
}
