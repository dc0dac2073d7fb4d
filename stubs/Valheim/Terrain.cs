// Stand-in for Valheim's terrain (TerrainOp, TerrainModifier, Heightmap, TerrainComp, ZNetView, ZoneSystem, ClutterSystem):
// heightmaps of (w+1)^2 vertices over base heights from the host's world, edited through each one's TerrainComp; no network, no save, no grass.
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    public class Settings
    {
        public bool m_level;
        public float m_levelRadius;
        public bool m_raise;
        public float m_raiseRadius;
        public bool m_smooth;
        public float m_smoothRadius;
        public bool m_paintCleared;
        public float m_paintRadius;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public bool m_level;
    public float m_levelRadius;
    public bool m_smooth;
    public float m_smoothRadius;
}

public class Heightmap : MonoBehaviour
{
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);
    public int m_width = 64;
    public float m_scale = 1f;
    private float[] m_baseHeights;
    private float[] m_heights;
    private Color[] m_paintMask;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        return Array.Find(FindObjectsOfType<Heightmap>(), heightmap => heightmap.IsPointInside(point));
    }

    // Stand-in for the world generator: the host's world gives each vertex its base height.
    public void Generate(Func<float, float, float> worldHeight)
    {
        m_baseHeights = new float[(m_width + 1) * (m_width + 1)];
        m_heights = new float[m_baseHeights.Length];
        m_paintMask = new Color[m_width * m_width];
        for (int z = 0; z <= m_width; z++)
        {
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 vertex = GetVertexPosition(x, z);
                m_baseHeights[z * (m_width + 1) + x] = worldHeight(vertex.x, vertex.z);
            }
        }
        Poke(0, false);
    }

    public float GetHeight(int x, int z)
    {
        return m_heights[z * (m_width + 1) + x];
    }

    public Color GetPaintMask(int x, int z)
    {
        return m_paintMask[z * m_width + x];
    }

    // Rebuilds the current heights and paint: base + the TerrainComp's edits.
    public void Poke(int delay, bool delayed)
    {
        // Both arguments are ignored and the rebuild runs at once, whereas the game's Poke can put
        // the rebuild off when asked.
        Array.Copy(m_baseHeights, m_heights, m_heights.Length);
        Array.Fill(m_paintMask, m_paintMaskNothing);
        TerrainComp compiler = GetComponent<TerrainComp>();
        if (compiler != null)
        {
            compiler.ApplyToHeightmap(m_heights, m_paintMask);
        }
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = GetComponent<TerrainComp>();
        return compiler != null ? compiler : gameObject.AddComponent<TerrainComp>();
    }

    internal Vector3 GetVertexPosition(int x, int z)
    {
        return transform.position + new Vector3((x - m_width / 2) * m_scale, 0f, (z - m_width / 2) * m_scale);
    }

    internal bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        return Math.Abs(point.x - transform.position.x) <= half && Math.Abs(point.z - transform.position.z) <= half;
    }

    // The current height under a point, between the four vertices around it.
    internal float GetHeightAt(Vector3 point)
    {
        float fx = (point.x - transform.position.x) / m_scale + m_width / 2;
        float fz = (point.z - transform.position.z) / m_scale + m_width / 2;
        int x = Math.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1);
        int z = Math.Clamp(Mathf.FloorToInt(fz), 0, m_width - 1);
        float near = Mathf.Lerp(GetHeight(x, z), GetHeight(x + 1, z), fx - x);
        float far = Mathf.Lerp(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), fx - x);
        return Mathf.Lerp(near, far, fz - z);
    }

    private void Awake()
    {
        gameObject.AddComponent<SurfaceCollider>();
    }

    // The terrain's collider: a ray meets it where it first goes below the surface.
    private sealed class SurfaceCollider : Collider
    {
        private const float Step = 0.25f;

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            Heightmap heightmap = GetComponent<Heightmap>();
            hitInfo = default(RaycastHit);
            for (float distance = 0f; distance <= maxDistance; distance += Step)
            {
                Vector3 point = ray.GetPoint(distance);
                if (!heightmap.IsPointInside(point) || point.y > heightmap.GetHeightAt(point))
                {
                    continue;
                }
                float above = Math.Max(0f, distance - Step);
                for (int i = 0; i < 16; i++)
                {
                    float middle = (above + distance) * 0.5f;
                    Vector3 probe = ray.GetPoint(middle);
                    if (probe.y > heightmap.GetHeightAt(probe))
                    {
                        above = middle;
                    }
                    else
                    {
                        distance = middle;
                    }
                }
                hitInfo.point = ray.GetPoint(distance);
                hitInfo.distance = distance;
                hitInfo.collider = this;
                return true;
            }
            return false;
        }
    }
}

public class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private int m_size;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private Color[] m_paintMask;
    private bool[] m_modifiedPaint;
    private ZNetView m_nview;
    private int m_saveCount;

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        return heightmap != null ? heightmap.GetComponent<TerrainComp>() : null;
    }

    // A terrain op at a point: levels to the point's height within m_levelRadius, paints dirt within m_paintRadius.
    internal void DoOperation(Vector3 point, TerrainOp.Settings settings)
    {
        for (int z = 0; z <= m_size; z++)
        {
            for (int x = 0; x <= m_size; x++)
            {
                Vector3 vertex = m_hmap.GetVertexPosition(x, z);
                float distance = Mathf.Sqrt((vertex.x - point.x) * (vertex.x - point.x) + (vertex.z - point.z) * (vertex.z - point.z));
                int index = z * (m_size + 1) + x;
                // The raise and smooth settings are never read here, so such ops leave the heights
                // as they were; in Valheim they raise or smooth the ground.
                if (settings.m_level && distance <= settings.m_levelRadius)
                {
                    m_levelDelta[index] += point.y - m_hmap.GetHeight(x, z);
                    m_modifiedHeight[index] = true;
                }
                if (settings.m_paintCleared && distance <= settings.m_paintRadius && x < m_size && z < m_size)
                {
                    m_paintMask[z * m_size + x] = Heightmap.m_paintMaskDirt;
                    m_modifiedPaint[z * m_size + x] = true;
                }
            }
        }
        Save(false);
        m_hmap.Poke(0, false);
    }

    internal void ApplyToHeightmap(float[] heights, Color[] paintMask)
    {
        for (int i = 0; i < heights.Length; i++)
        {
            heights[i] += m_levelDelta[i] + m_smoothDelta[i];
        }
        for (int i = 0; i < paintMask.Length; i++)
        {
            if (m_modifiedPaint[i])
            {
                paintMask[i] = m_paintMask[i];
            }
        }
    }

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_size = m_hmap.m_width;
        m_levelDelta = new float[(m_size + 1) * (m_size + 1)];
        m_smoothDelta = new float[m_levelDelta.Length];
        m_modifiedHeight = new bool[m_levelDelta.Length];
        m_paintMask = new Color[m_size * m_size];
        m_modifiedPaint = new bool[m_paintMask.Length];
        m_nview = gameObject.AddComponent<ZNetView>();
    }

    // No world save here: the stand-in counts the saves.
    private void Save(bool clearModifications)
    {
        m_saveCount++;
    }
}

public class ZNetView : MonoBehaviour
{
    private bool m_owner;

    public bool IsValid()
    {
        // Valheim's IsValid also needs a network object behind the view; here any component not
        // yet destroyed counts as valid.
        return this != null;
    }

    public bool IsOwner()
    {
        return m_owner;
    }

    public void ClaimOwnership()
    {
        m_owner = true;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float GetGroundHeight(Vector3 point)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        return heightmap != null ? heightmap.GetHeightAt(point) : point.y;
    }

    private void Awake()
    {
        instance = this;
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    // No grass here: nothing to rebuild.
    public void ResetGrass(Vector3 center, float radius)
    {
    }

    private void Awake()
    {
        instance = this;
    }
}
