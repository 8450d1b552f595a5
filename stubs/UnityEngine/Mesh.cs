// Stand-in for the Unity engine's Mesh: every vertex channel the mod uses, submeshes, and computed
// normals, tangents and bounds. Channel getters return copies, as Unity's do. Nothing is uploaded to a GPU.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] positions = [], normalChannel = [];
    private Vector2[] uvChannel = [];
    private Vector4[] tangentChannel = [];
    private BoneWeight[] weights = [];
    private Matrix4x4[] poses = [];
    private List<int[]> submeshes = [[]];

    public Vector3[] vertices { get => [.. positions]; set => positions = [.. value]; }
    public Vector3[] normals { get => [.. normalChannel]; set => normalChannel = [.. value]; }
    public Vector2[] uv { get => [.. uvChannel]; set => uvChannel = [.. value]; }
    public Vector4[] tangents { get => [.. tangentChannel]; set => tangentChannel = [.. value]; }
    public BoneWeight[] boneWeights { get => [.. weights]; set => weights = [.. value]; }
    public Matrix4x4[] bindposes { get => [.. poses]; set => poses = [.. value]; }
    /// <summary>
    /// Setting triangles neither checks that indices are within the vertex count nor recalculates
    /// bounds. Unity logs an error for out-of-range indices and updates the bounds on assignment.
    /// </summary>
    public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set => submeshes = [[.. value]]; }
    public int vertexCount => positions.Length;
    /// <summary>
    /// Always true in this stub. Unity gives false for a mesh imported without read/write enabled.
    /// </summary>
    public bool isReadable => true;
    public IndexFormat indexFormat { get; set; }
    public Bounds bounds { get; set; }

    public int subMeshCount
    {
        get => submeshes.Count;
        set { while (submeshes.Count < value) submeshes.Add([]); submeshes.RemoveRange(value, submeshes.Count - value); }
    }

    public int[] GetTriangles(int submesh) => [.. submeshes[submesh]];
    public void SetTriangles(int[] indices, int submesh) => submeshes[submesh] = [.. indices];
    public void SetTriangles(List<int> indices, int submesh) => submeshes[submesh] = [.. indices];
    public void SetVertices(List<Vector3> values) => positions = [.. values];
    public void SetNormals(List<Vector3> values) => normalChannel = [.. values];
    /// <summary>
    /// The channel argument is ignored, so every call replaces the single UV set. Unity keeps a
    /// separate set per channel.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> values) => uvChannel = [.. values];
    public void SetTangents(List<Vector4> values) => tangentChannel = [.. values];

    public void RecalculateBounds()
    {
        if (positions.Length == 0) { bounds = default; return; }
        Vector3 low = positions.Aggregate(Vector3.Min), high = positions.Aggregate(Vector3.Max);
        bounds = new Bounds((low + high) * .5f, high - low);
    }

    // Each vertex gets the normalised sum of the face normals of its triangles.
    public void RecalculateNormals()
    {
        var sums = new Vector3[positions.Length];
        int[] t = triangles;
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            Vector3 face = Vector3.Cross(positions[t[i + 1]] - positions[t[i]], positions[t[i + 2]] - positions[t[i]]);
            for (int k = 0; k < 3; k++) sums[t[i + k]] += face;
        }
        normalChannel = sums.Select(n => n.normalized).ToArray();
    }

    // Tangents follow the u direction of the texture coordinates, made orthogonal to the normal; w is the
    // handedness of the (tangent, bitangent, normal) frame.
    public void RecalculateTangents()
    {
        var tan = new Vector3[positions.Length];
        var bitan = new Vector3[positions.Length];
        int[] t = triangles;
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            int a = t[i], b = t[i + 1], c = t[i + 2];
            Vector3 e1 = positions[b] - positions[a], e2 = positions[c] - positions[a];
            Vector2 d1 = uvChannel[b] - uvChannel[a], d2 = uvChannel[c] - uvChannel[a];
            float det = d1.x * d2.y - d2.x * d1.y, r = det == 0 ? 0 : 1f / det;
            Vector3 u = (e1 * d2.y - e2 * d1.y) * r, v = (e2 * d1.x - e1 * d2.x) * r;
            foreach (int k in new[] { a, b, c }) { tan[k] += u; bitan[k] += v; }
        }
        tangentChannel = new Vector4[positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            Vector3 n = i < normalChannel.Length ? normalChannel[i] : Vector3.zero;
            Vector3 o = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
            tangentChannel[i] = new Vector4(o.x, o.y, o.z, Vector3.Dot(Vector3.Cross(n, o), bitan[i]) < 0 ? -1 : 1);
        }
    }
}
