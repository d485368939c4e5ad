// Stand-in for Unity's rendering, audio and asset holders: ScriptableObject, Texture/Texture2D/RenderTexture,
// Sprite, Font, Material, Shader, Renderer family, Light, Camera, ParticleSystem, AudioClip/AudioSource,
// Animator, Mesh, RenderSettings, Graphics, ImageConversion, Resources. Plain holders: nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Cloner.CreateInstance(type);
            so.name = "";
            return so;
        }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture as a plain array of pixels (row 0 at the bottom).</summary>
    public class Texture2D : Texture
    {
        Color[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = Math.Max(1, width); m_height = Math.Max(1, height);
            m_pixels = new Color[m_width * m_height];
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color(0.8f, 0.8f, 0.8f, 0.8f);
        }

        static Texture2D s_white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null) { s_white = new Texture2D(4, 4) { name = "UnityWhite" }; s_white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return s_white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }
        internal Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        /// <summary>Copies pixels from RenderTexture.active (its own pixel store).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture every copied pixel is black, unlike Unity, which then
            // reads from the screen.
            var rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, rt != null ? rt.GetPixel((int)source.x + i, (int)source.y + j) : Color.black);
        }
        /// <summary>
        /// Does nothing, since SetPixel and SetPixels already write the stored array. In Unity,
        /// Apply is what uploads those changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        internal void LoadFrom(int w, int h, Color[] px) { m_width = w; m_height = h; m_pixels = px; }
    }

    public class RenderTexture : Texture
    {
        internal Color[] m_pixels;
        public RenderTexture(int width, int height, int depth) { m_width = width; m_height = height; m_pixels = new Color[width * height]; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call allocates a new render texture, and ReleaseTemporary does nothing. Unity keeps
        /// released temporaries in a pool and hands them out again for matching requests.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
        internal Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
    }

    public static class Graphics
    {
        /// <summary>Copies (nearest sample, scaled and offset in UV space) the source texture's pixels into dest.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    Color c = Color.black;
                    // Samples are clamped to the edge whatever the source's wrapMode and
                    // filterMode. A scale or offset that reaches past 0..1 therefore repeats edge
                    // pixels instead of tiling as Unity's Repeat wrap would. Any other Texture
                    // type copies as black.
                    if (source is Texture2D t2) c = t2.GetPixel((int)(u * t2.width), (int)(v * t2.height));
                    else if (source is RenderTexture rt) c = rt.GetPixel((int)(u * rt.width), (int)(v * rt.height));
                    dest.m_pixels[y * dest.width + x] = c;
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette; not interlaced) into the texture,
        /// which takes the image's size. Other data (JPG...) is not decoded: false.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable through GetPixels. In Unity,
        /// true drops the CPU copy after upload.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            try { return Png.Decode(data, tex); } catch { return false; }
        }
    }

    static class Png
    {
        static int BE(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

        public static bool Decode(byte[] d, Texture2D tex)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new System.IO.MemoryStream();
            for (int o = 8; o + 8 <= d.Length;)
            {
                int len = BE(d, o); string kind = System.Text.Encoding.ASCII.GetString(d, o + 4, 4); int at = o + 8;
                if (at + len > d.Length) return false;
                switch (kind)
                {
                    case "IHDR": w = BE(d, at); h = BE(d, at + 4); depth = d[at + 8]; type = d[at + 9]; interlace = d[at + 12]; break;
                    case "PLTE": palette = new byte[len]; Array.Copy(d, at, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(d, at, trns, 0, len); break;
                    case "IDAT": idat.Write(d, at, len); break;
                }
                if (kind == "IEND") break;
                o = at + len + 4;
            }
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (channels == 0 || (type == 3 && palette == null)) return false;
            idat.Position = 0;
            var raw = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] r = raw.ToArray();
            int stride = w * channels;
            if (r.Length < h * (stride + 1)) return false;
            var cur = new byte[stride]; var prev = new byte[stride];
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = r[y * (stride + 1)], b = y * (stride + 1) + 1;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, up = prev[i], c = i >= channels ? prev[i - channels] : 0, x = r[b + i];
                    switch (f)
                    {
                        case 1: x += a; break;
                        case 2: x += up; break;
                        case 3: x += (a + up) >> 1; break;
                        case 4: { int p = a + up - c, pa = Math.Abs(p - a), pb = Math.Abs(p - up), pc = Math.Abs(p - c); x += pa <= pb && pa <= pc ? a : pb <= pc ? up : c; break; }
                    }
                    cur[i] = (byte)x;
                }
                int row = h - 1 - y; // Unity's row 0 is the bottom
                for (int i = 0; i < w; i++)
                {
                    int k = i * channels;
                    Color32 c32;
                    switch (type)
                    {
                        case 0: c32 = new Color32(cur[k], cur[k], cur[k], 255); break;
                        case 4: c32 = new Color32(cur[k], cur[k], cur[k], cur[k + 1]); break;
                        case 2: c32 = new Color32(cur[k], cur[k + 1], cur[k + 2], 255); break;
                        case 3:
                            int pi = cur[k];
                            c32 = 3 * pi + 2 < palette.Length ? new Color32(palette[3 * pi], palette[3 * pi + 1], palette[3 * pi + 2], trns != null && pi < trns.Length ? trns[pi] : (byte)255) : new Color32(0, 0, 0, 255);
                            break;
                        default: c32 = new Color32(cur[k], cur[k + 1], cur[k + 2], cur[k + 3]); break;
                    }
                    px[row * w + i] = c32;
                }
                (prev, cur) = (cur, prev);
            }
            tex.LoadFrom(w, h, px);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// pivot and pixelsPerUnit are dropped rather than kept on the sprite as Unity does, so
        /// only the texture, rect and name survive.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
        /// <summary>
        /// Only the first name is kept and size is ignored, unlike Unity, which treats the later
        /// names as fallbacks.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "");
    }

    public class Shader : Object
    {
        internal static readonly Dictionary<string, Color> s_globalColors = new Dictionary<string, Color>();
        public static void SetGlobalColor(string name, Color value) => s_globalColors[name] = value;
    }

    /// <summary>A material: a shader name plus named colours, floats and textures.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader { get; set; }
        /// <summary>
        /// Both colours are stored whatever the shader, so HasProperty reports them for any shader.
        /// In Unity, HasProperty depends on the shader's own properties.
        /// </summary>
        public Material(Shader shader) { this.shader = shader; m_props["_Color"] = Color.white; m_props["_EmissionColor"] = Color.black; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : new Color(0, 0, 0, 0);
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public class Renderer : Component
    {
        Material[] m_shared = new Material[0];
        bool m_instanced;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => m_shared.Length > 0 ? m_shared[0] : null; set => m_shared = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_shared.Clone(); set => m_shared = value != null ? (Material[])value.Clone() : new Material[0]; }
        /// <summary>First access copies the shared materials into this renderer's own instances, as Unity does.</summary>
        public Material material { get => materials.FirstOrDefault(); set => m_shared = new[] { value }; }
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    m_shared = m_shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    m_instanced = true;
                }
                return (Material[])m_shared.Clone();
            }
            set { m_shared = value != null ? (Material[])value.Clone() : new Material[0]; m_instanced = true; }
        }
    }
    public class MeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        /// <summary>
        /// Never rises above 0, since nothing is emitted here. In Unity it counts the live
        /// particles.
        /// </summary>
        public int particleCount { get; private set; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        public void Clear(bool withChildren) { particleCount = 0; if (withChildren) foreach (var c in Children()) c.particleCount = 0; }
        IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);
    }

    public sealed class ParticleSystemForceField : Component
    {
        public float endRange { get; set; } = 2f;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        static Camera s_main;
        /// <summary>The first enabled camera tagged "MainCamera" (the stand-in also accepts the first enabled camera).</summary>
        public static Camera main
        {
            get
            {
                if (s_main != null && s_main.isActiveAndEnabled) return s_main;
                var all = FindObjectsOfType<Camera>();
                s_main = all.FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera")) ?? all.FirstOrDefault(c => c.enabled);
                return s_main;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        /// <summary>A ray from the camera through the viewport point (0..1, 0..1), by the field of view.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float ty = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), tx = ty * (float)Screen.width / Screen.height;
            var local = new Vector3((pos.x * 2f - 1f) * tx, (pos.y * 2f - 1f) * ty, 1f);
            // The ray starts at the camera's position and uses the Screen aspect. Unity starts it
            // on the near plane and uses the camera's own aspect.
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public sealed class AudioClip : Object
    {
        float[] m_data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data == null) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, m_data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, m_data, start, n);
            return true;
        }
    }

    /// <summary>Audio source: playing is only recorded (clip and time).</summary>
    public sealed class AudioSource : Behaviour
    {
        /// <summary>Stand-in only: every clip started (PlayOneShot, PlayClipAtPoint), in order.</summary>
        public static readonly List<(string clip, Vector3 position, float volume)> Played = new List<(string, Vector3, float)>();
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) Played.Add((c.name, transform.position, volume * volumeScale)); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { if (clip != null) Played.Add((clip.name, position, volume)); }
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_builtin = new Dictionary<(Type, string), Object>();
        /// <summary>One object per (type, path), created on first request.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_builtin.TryGetValue((typeof(T), path), out var o))
            {
                // Any type and path yields a new object. Unity has only a fixed set of built-in
                // resources and logs an error for an unknown path.
                o = typeof(T) == typeof(Font) ? new Font(System.IO.Path.GetFileNameWithoutExtension(path)) : (Object)Cloner.CreateInstance(typeof(T));
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                s_builtin[(typeof(T), path)] = o;
            }
            return (T)o;
        }
    }
}
