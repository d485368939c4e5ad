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
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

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
            m_width = Math.Max(1, width); m_height = Math.Max(1, height); format = textureFormat;
            m_pixels = new Color[m_width * m_height];
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color(0.8f, 0.8f, 0.8f, 0.8f);
        }
        public TextureFormat format { get; private set; }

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
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var res = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) res[j * blockWidth + i] = GetPixel(x + i, y + j);
            return res;
        }
        public Color32[] GetPixels32() => m_pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_pixels.Length); i++) m_pixels[i] = colors[i]; }
        /// <summary>Copies pixels from RenderTexture.active (its own pixel store).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, rt != null ? rt.GetPixel((int)source.x + i, (int)source.y + j) : Color.black);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height)
        {
            m_width = width; m_height = height; m_pixels = new Color[width * height];
            return true;
        }
        internal void LoadFrom(int w, int h, Color[] px) { m_width = w; m_height = h; m_pixels = px; }
    }

    public class RenderTexture : Texture
    {
        internal Color[] m_pixels;
        public RenderTexture(int width, int height, int depth) { m_width = width; m_height = height; m_pixels = new Color[width * height]; }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
        internal Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
    }

    public static class Graphics
    {
        /// <summary>Copies (nearest sample, scaled and offset in UV space) the source texture's pixels into dest.</summary>
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    Color c = Color.black;
                    if (source is Texture2D t2) c = t2.GetPixel((int)(u * t2.width), (int)(v * t2.height));
                    else if (source is RenderTexture rt) c = rt.GetPixel((int)(u * rt.width), (int)(v * rt.height));
                    dest.m_pixels[y * dest.width + x] = c;
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>No image decoder in the stand-in: fails on empty data; otherwise the texture keeps its size and pixels.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => tex != null && data != null && data.Length > 0;
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Texture2D texture { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

    public sealed class Font : Object
    {
        public string[] fontNames { get; set; }
        public int fontSize { get; set; }
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontNames = new[] { fontname }, fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames?.FirstOrDefault() ?? "") { fontNames = fontnames, fontSize = size };
        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
    }

    public class Shader : Object
    {
        internal static readonly Dictionary<string, Color> s_globalColors = new Dictionary<string, Color>();
        public static Shader Find(string name) => new Shader { name = name };
        public static void SetGlobalColor(string name, Color value) => s_globalColors[name] = value;
        public static Color GetGlobalColor(string name) => s_globalColors.TryGetValue(name, out var c) ? c : Color.clear;
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    /// <summary>A material: a shader name plus named colours, floats and textures.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; m_props["_Color"] = Color.white; m_props["_MainTex"] = null; m_props["_EmissionColor"] = Color.black; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get; set; } = 2000;
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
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
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class TrailRenderer : Renderer { public float time { get; set; } = 5f; public bool emitting { get; set; } = true; public void Clear() { } }
    public class LineRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public sealed class Mesh : Object { }
    public sealed class MeshFilter : Component { public Mesh mesh { get; set; } public Mesh sharedMesh { get; set; } }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public bool isStopped => !isPlaying;
        public int particleCount { get; private set; }
        public void Play() => Play(true);
        public void Play(bool withChildren) { isPlaying = true; if (withChildren) foreach (var c in Children()) c.isPlaying = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { particleCount = 0; if (withChildren) foreach (var c in Children()) c.particleCount = 0; }
        IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);
    }

    public sealed class ParticleSystemForceField : Component
    {
        public float endRange { get; set; } = 2f;
        public float startRange { get; set; }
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
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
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
                s_main = all.FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")) ?? all.FirstOrDefault(c => c.enabled);
                return s_main;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => (float)Screen.width / Screen.height;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// <summary>A ray from the camera through the viewport point (0..1, 0..1), by the field of view.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float ty = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), tx = ty * aspect;
            var local = new Vector3((pos.x * 2f - 1f) * tx, (pos.y * 2f - 1f) * ty, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / Screen.width, pos.y / Screen.height, pos.z));
        /// <summary>World point to screen pixels (z = distance along the view).</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            float ty = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), tx = ty * aspect;
            if (Math.Abs(l.z) < 1e-6f) l.z = 1e-6f;
            return new Vector3((l.x / l.z / tx + 1f) * 0.5f * Screen.width, (l.y / l.z / ty + 1f) * 0.5f * Screen.height, l.z);
        }
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static bool fog { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public sealed class AudioClip : Object
    {
        float[] m_data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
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
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data == null) return false;
            int start = offsetSamples * channels;
            Array.Copy(m_data, start, data, 0, Math.Max(0, Math.Min(data.Length, m_data.Length - start)));
            return true;
        }
    }

    /// <summary>Audio source: playing is only recorded (clip and time).</summary>
    public sealed class AudioSource : Behaviour
    {
        /// <summary>Stand-in only: every clip started (Play, PlayOneShot, PlayClipAtPoint), in order.</summary>
        public static readonly List<(string clip, Vector3 position, float volume)> Played = new List<(string, Vector3, float)>();
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; if (clip != null) Played.Add((clip.name, transform.position, volume)); }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) Played.Add((c.name, transform.position, volume * volumeScale)); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { if (clip != null) Played.Add((clip.name, position, volume)); }
    }

    /// <summary>Animator: parameters are held by name.</summary>
    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_params[name] = value;
        public int GetInteger(string name) => m_params.TryGetValue(name, out var v) && v is int i ? i : 0;
        public void SetTrigger(string name) => m_params[name] = true;
        public void ResetTrigger(string name) => m_params.Remove(name);
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_builtin = new Dictionary<(Type, string), Object>();
        /// <summary>One object per (type, path), created on first request.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_builtin.TryGetValue((typeof(T), path), out var o))
            {
                o = typeof(T) == typeof(Font) ? new Font(System.IO.Path.GetFileNameWithoutExtension(path)) : (Object)Cloner.CreateInstance(typeof(T));
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                s_builtin[(typeof(T), path)] = o;
            }
            return (T)o;
        }
        public static T Load<T>(string path) where T : Object => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
    }
}
