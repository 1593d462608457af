// Stand-in for the engine's assets: textures that keep their pixels, sprites that keep what they were
// made from, materials, and Resources.FindObjectsOfTypeAll over every live object.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width;
            h = height;
            format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "White" };
                _white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                _white.Apply();
                return _white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException($"SetPixels32 called with invalid number of pixels in the array ({colors?.Length}, expected {_pixels.Length})");
            Array.Copy(colors, _pixels, colors.Length);
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        public Color[] GetPixels() => _pixels.Select(c => (Color)c).ToArray();
        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];

        private int Index(int x, int y)
        {
            int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Mathf.Clamp(v, 0, n - 1);
            return Wrap(y, height) * width + Wrap(x, width);
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Does nothing, so makeNoLongerReadable is ignored and the pixels stay readable; in Unity,
        /// Apply uploads to the GPU and passing true frees the CPU copy, after which reading pixels
        /// fails.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        internal override void OnCloned() => _pixels = (Color32[])_pixels.Clone();
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        // Kept as given to Sprite.Create: normalised, (0.5, 0.5) is the centre.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public uint extrude { get; private set; }
        public SpriteMeshType meshType { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect is outside the texture.");
            // The pivot stays normalised here; Unity's Sprite.pivot reports it in pixels, giving
            // half the rect's size where this gives 0.5.
            return new Sprite
            {
                texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, extrude = extrude,
                meshType = meshType, border = border, name = texture.name
            };
        }
    }

    public class Material : Object
    {
        /// <summary>
        /// Copies only the name, colour and main texture; Unity's copy constructor also takes the
        /// shader and all its properties.
        /// </summary>
        public Material(Material source)
        {
            name = source.name; color = source.color; mainTexture = source.mainTexture;
        }
        internal Material() { }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineHost.Live.OfType<T>().ToArray();
    }
}
