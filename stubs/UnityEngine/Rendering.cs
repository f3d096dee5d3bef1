// Stand-in for Unity's rendering types. The renderer itself is not rebuilt: meshes, materials,
// text and camera settings are only stored. Texture pixels are real, since the plug-in reads them
// back: Texture2D keeps RGBA pixels bottom row first, PNG and JPEG go through StbImageSharp and
// StbImageWriteSharp, and Graphics.Blit scales a texture into a render texture.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        internal int w, h;
        public virtual int width { get { return w; } set { w = value; } }
        public virtual int height { get { return h; } set { h = value; } }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;

        internal void Allocate(int width, int height) { w = width; h = height; pixels = new Color32[width * height]; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// The format and mipChain arguments are ignored, so pixels are always stored as Color32
        /// with no mipmaps, unlike Unity, which uses the given format and can add a mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Allocate(width, height); }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels");
            Array.Copy(colors, pixels, colors.Length);
        }
        /// <summary>
        /// Apply does nothing in this stub, whereas in Unity it uploads the changed pixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // RGBA32 bytes, bottom row first.
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < pixels.Length * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(data[4 * i], data[4 * i + 1], data[4 * i + 2], data[4 * i + 3]);
        }

        // Copies from RenderTexture.active.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            // With no active render texture this stub throws, whereas Unity reads from the screen.
            if (!from) throw new UnityException("ReadPixels needs an active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < w && dy < h)
                        pixels[dy * w + dx] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG into the texture, resizing it; false on anything else.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult image;
            // StbImageSharp also reads formats such as BMP, GIF and TGA, so this stub can succeed
            // where Unity, which loads only PNG and JPEG, returns false.
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            tex.Allocate(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            var rgba = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var p = tex.pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    rgba[i] = p.r; rgba[i + 1] = p.g; rgba[i + 2] = p.b; rgba[i + 3] = p.a;
                }
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(rgba, tex.width, tex.height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public bool useMipMap, autoGenerateMips;
        public int antiAliasing = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); }
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Each call allocates a new texture, whereas Unity reuses pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Scales the source over the whole target, sampling each target pixel's centre.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Nearest-pixel sampling ignores the source filterMode, unlike Unity, which draws on
            // the GPU using the texture's filter mode.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, (int)((x + 0.5f) * source.width / dest.width));
                    int sy = Math.Min(source.height - 1, (int)((y + 0.5f) * source.height / dest.height));
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture, rect = rect };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// An unknown name still gives a shader here, whereas Unity returns null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public int renderQueue;
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; mainTexture = source.mainTexture; color = source.color; renderQueue = source.renderQueue;
            values = new Dictionary<string, float>(source.values); keywords = new HashSet<string>(source.keywords);
        }
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetInt(string property, int value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) { }
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Bounds bounds;
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly List<int> triangles = new List<int>();
        public void Clear() { vertices.Clear(); triangles.Clear(); }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        /// <summary>
        /// Colours and UVs are dropped here, while Unity stores them on the mesh.
        /// </summary>
        public void SetColors(List<Color32> c) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> t, int submesh) { triangles.Clear(); triangles.AddRange(t); }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Collider : Component { public bool enabled = true; }
    public sealed class BoxCollider : Collider { public Vector3 size = Vector3.one; public Vector3 center; }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public TextAnchor anchor;
        public float characterSize = 1;
        public Color color = Color.white;
        public Font font;
        public int fontSize;
        public bool richText = true;
        internal override IEnumerable<Type> Required() => new[] { typeof(MeshRenderer) };
    }

    public struct CharacterInfo { public int advance; }

    /// <summary>A font with fixed, deterministic advances: narrow, normal and wide letters.</summary>
    public sealed class Font : Object
    {
        public Material material = new Material((Shader)null) { mainTexture = new Texture2D(1, 1) };
        public void RequestCharactersInTexture(string characters, int size) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = default;
            if (char.IsControl(ch)) return false;
            float share = " .,:;'!|iIl1()[]".IndexOf(ch) >= 0 ? 0.3f : "MWmw@%".IndexOf(ch) >= 0 ? 0.85f : 0.55f;
            info.advance = (int)Math.Round(size * share);
            return true;
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public bool orthographic, allowHDR, allowMSAA;
        public float orthographicSize = 5, aspect = 16f / 9, nearClipPlane = 0.3f, farClipPlane = 1000;
        public Color backgroundColor;
        public RenderTexture targetTexture;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public Rect rect = new Rect(0, 0, 1, 1);
        /// <summary>
        /// Render draws nothing in this stub, unlike Unity, which renders the camera's view into
        /// its target.
        /// </summary>
        public void Render() { }

        // A perspective ray through a screen pixel (origin bottom left), for the whole screen.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float width = Math.Max(1, Screen.width), height = Math.Max(1, Screen.height);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((pos.x / width * 2 - 1) * tan * width / height, (pos.y / height * 2 - 1) * tan, 1);
            return new Ray(transform.position, transform.rotation * local);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16, UInt32 }
}
