/*
 * Stand-in for the game (Valheim): its ground (a heightmap that builds its render mesh from a
 * small grid of heights) and the terrain edits that level, raise and smooth it, with plain bodies
 * that do the game's visible part. Not the game.
 */
using UnityEngine;

/// <summary>A square of ground: (m_width + 1)² heights m_scale metres apart, centred on the object.</summary>
public class Heightmap : MonoBehaviour
{
    public int m_width = 32;
    public float m_scale = 1f;
    private float[] m_heights;

    private void Awake()
    {
        if (GetComponent<MeshFilter>() == null) gameObject.AddComponent<MeshFilter>();
        if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "Heightmap" };
        m_heights = null;
        RebuildRenderMesh();
    }

    public void OnDestroy() { }

    private int Size => Mathf.Max(1, m_width) + 1;

    private Vector3 LocalVertex(int x, int z) =>
        new((x - (Size - 1) * 0.5f) * m_scale, m_heights[z * Size + x], (z - (Size - 1) * 0.5f) * m_scale);

    /// <summary>Sets the mesh's vertices (and triangles) from the heights.</summary>
    public void RebuildRenderMesh()
    {
        int size = Size;
        if (m_heights == null || m_heights.Length != size * size) m_heights = new float[size * size];
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter == null) return;
        if (filter.sharedMesh == null) filter.sharedMesh = new Mesh { name = "Heightmap" };
        Mesh mesh = filter.sharedMesh;

        var vertices = new Vector3[size * size];
        for (int z = 0; z < size; z++)
            for (int x = 0; x < size; x++)
                vertices[z * size + x] = LocalVertex(x, z);
        var triangles = new int[(size - 1) * (size - 1) * 6];
        for (int z = 0, t = 0; z < size - 1; z++)
            for (int x = 0; x < size - 1; x++)
            {
                int i = z * size + x;
                triangles[t++] = i; triangles[t++] = i + size; triangles[t++] = i + 1;
                triangles[t++] = i + 1; triangles[t++] = i + size; triangles[t++] = i + size + 1;
            }
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
    }

    /// <summary>Applies the edit to the heights under it; true when any height changed.</summary>
    internal bool ApplyOperation(Vector3 pos, TerrainOp.Settings op)
    {
        int size = Size;
        if (m_heights == null || m_heights.Length != size * size) m_heights = new float[size * size];
        float target = transform.InverseTransformPoint(pos).y;
        float[] before = (float[])m_heights.Clone();
        bool changed = false;
        for (int z = 0; z < size; z++)
            for (int x = 0; x < size; x++)
            {
                Vector3 world = transform.TransformPoint(LocalVertex(x, z));
                float d = Mathf.Sqrt((world.x - pos.x) * (world.x - pos.x) + (world.z - pos.z) * (world.z - pos.z));
                int i = z * size + x;
                float h = m_heights[i];
                if (op.m_level && d <= op.m_levelRadius) h = target;
                if (op.m_raise && d <= op.m_raiseRadius) h += op.m_raiseDelta * (1f - d / Mathf.Max(op.m_raiseRadius, 1e-4f));
                if (op.m_smooth && d <= op.m_smoothRadius)
                {
                    float sum = 0f; int n = 0;
                    if (x > 0) { sum += before[i - 1]; n++; }
                    if (x < size - 1) { sum += before[i + 1]; n++; }
                    if (z > 0) { sum += before[i - size]; n++; }
                    if (z < size - 1) { sum += before[i + size]; n++; }
                    if (n > 0) h = Mathf.Lerp(h, sum / n, 0.5f);
                }
                if (h != m_heights[i]) { m_heights[i] = h; changed = true; }
            }
        return changed;
    }
}

/// <summary>A terrain edit's shape.</summary>
public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;

        /// <summary>The largest radius among the active edits.</summary>
        public float GetRadius()
        {
            float radius = 0f;
            if (m_level) radius = Mathf.Max(radius, m_levelRadius);
            if (m_raise) radius = Mathf.Max(radius, m_raiseRadius);
            if (m_smooth) radius = Mathf.Max(radius, m_smoothRadius);
            return radius;
        }
    }
}

/// <summary>The edits made to the ground.</summary>
public class TerrainComp : MonoBehaviour
{
    /// <summary>Edits every heightmap under the operation and rebuilds the meshes that changed.</summary>
    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier == null) return;
        foreach (Heightmap heightmap in Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
            if (heightmap.ApplyOperation(pos, modifier)) heightmap.RebuildRenderMesh();
    }
}
