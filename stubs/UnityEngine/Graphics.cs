// Stand-in for the Unity engine's cameras and textures. Nothing is rendered: a camera's target
// texture stays blank; Texture2D keeps its pixels and encodes them through ImageSharp.
using System;
using System.IO;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D stores its pixels in a flat array indexed y * width + x, with row 0 at the bottom,
    /// and flips the rows whenever it converts to or from an ImageSharp image, whose row 0 is the
    /// top.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main => Engine.FindObjects(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Engine.FindObjects(typeof(Camera), false).Cast<Camera>().Where(c => c.enabled).ToArray();
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        /// <summary>The renderer stand-in draws nothing.</summary>
        public void Render() { }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = Enumerable.Repeat(new Color(0.8f, 0.8f, 0.8f, 1f), width * height).ToArray();
        }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, and wrapMode is ignored, whereas Unity
        /// repeats them when wrapMode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; return true; }

        /// <summary>Reads from RenderTexture.active, whose pixels are blank here.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, src != null ? src.background : Color.black);
        }

        Image<Rgba32> ToImage()
        {
            var img = new Image<Rgba32>(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = _pixels[y * width + x];
                    img[x, height - 1 - y] = new Rgba32(c.r, c.g, c.b, format == TextureFormat.RGB24 ? (byte)255 : c.a);
                }
            return img;
        }
        public byte[] EncodeToPNG() { using var img = ToImage(); using var ms = new MemoryStream(); img.SaveAsPng(ms); return ms.ToArray(); }
        public byte[] EncodeToJPG(int quality = 75)
        {
            using var img = ToImage(); using var ms = new MemoryStream();
            img.SaveAsJpeg(ms, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = quality });
            return ms.ToArray();
        }
        /// <summary>
        /// Data that cannot be decoded makes ImageSharp throw here, while Unity's LoadImage returns
        /// false instead.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            using var img = SixLabors.ImageSharp.Image.Load<Rgba32>(data);
            Reinitialize(img.Width, img.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var p = img[x, height - 1 - y];
                    _pixels[y * width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        internal Color background = Color.black;
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    /// <summary>Loads a file or file:// URL at once (the stand-in reads local files only).</summary>
    public class WWW : IDisposable
    {
        public WWW(string url)
        {
            this.url = url;
            try { bytes = File.ReadAllBytes(url.StartsWith("file://") ? new Uri(url).LocalPath : url); }
            catch (Exception e) { error = e.Message; }
        }
        public string url { get; }
        public byte[] bytes { get; }
        public string text => bytes == null ? "" : System.Text.Encoding.UTF8.GetString(bytes);
        public string error { get; }
        public bool isDone => true;
        public Texture2D texture { get { var t = new Texture2D(2, 2); if (bytes != null) t.LoadImage(bytes); return t; } }
        public void Dispose() { }
    }
}
