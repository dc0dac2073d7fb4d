// Stand-in for Unity's drawing types (LineRenderer, Shader, Material, Texture2D, Sprite): they keep what is set on them; nothing is rendered.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public sealed class LineRenderer : Component
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public Material material { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get { return m_positions.Length; }
            set { System.Array.Resize(ref m_positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// A new shader comes back for any name, whereas Unity returns null when no shader of that
        /// name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader shader = new Shader();
            shader.name = name;
            return shader;
        }
    }

    public sealed class Material : Object
    {
        /// <summary>
        /// The shader argument is dropped, while a Unity material keeps it as its shader.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public Color color { get; set; }
    }

    public sealed class Texture2D : Object
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            m_pixels = new Color[width * height];
        }

        public int width { get; }

        public FilterMode filterMode { get; set; }

        public void SetPixels(Color[] colors)
        {
            m_pixels = (Color[])colors.Clone();
        }

        public Color GetPixel(int x, int y)
        {
            return m_pixels[y * width + x];
        }

        // Nothing to upload: the pixels stay here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixelsPerUnit arguments are ignored; a Unity sprite keeps them and
        /// uses them for its size and placement.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Sprite sprite = new Sprite();
            sprite.texture = texture;
            return sprite;
        }
    }
}
