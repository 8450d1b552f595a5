// Stand-in for the Unity engine's rendering side: Shader, Material (named properties, keywords, tags,
// render queue), Texture2D (PNG decoding handed on to StbImageSharp), Sprite, TextAsset, the renderers and
// SystemInfo. Nothing is drawn: a renderer only holds what it would draw.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new();
        // Every stand-in shader offers the properties of Unity's standard lit shader.
        internal static readonly HashSet<string> Properties =
        [
            "_Color", "_MainTex", "_BumpMap", "_Glossiness", "_Metallic", "_Cutoff", "_Mode", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite"
        ];

        public static Shader Find(string name)
        {
            // Any name, known or not, gives a shader here, made once and then shared; Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!Loaded.TryGetValue(name, out Shader shader)) Loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        private readonly Dictionary<string, string> tags;
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; values = new(); keywords = new(); tags = new(); }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            values = new(source.values);
            keywords = new(source.keywords);
            tags = new(source.tags);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// The answer comes from one fixed list whatever the shader is, where Unity asks the
        /// material's own shader.
        /// </summary>
        public bool HasProperty(string name) => shader != null && Shader.Properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) ? (Color)v : Color.white;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? (Texture)v : null;
        public void SetTextureScale(string name, Vector2 value) => values[name + "_Scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_Offset"] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        /// <summary>
        /// Format, mip chain and linear are ignored here, while Unity builds the texture to match
        /// them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture { get; } = White();

        private static Texture2D White()
        {
            var texture = new Texture2D(4, 4) { name = "UnityWhite" };
            texture.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            return texture;
        }

        public Color32[] GetPixels32() => [.. pixels];
        public void SetPixels(Color[] colors) => pixels = colors.Select(c => (Color32)c).ToArray();
        /// <summary>
        /// An empty body here, where Unity uploads the set pixels to the graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Decodes a PNG or JPG; rows are stored bottom-up, as Unity stores them.
        internal bool Decode(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data) => texture.Decode(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are ignored here, so the sprite keeps only its texture, unlike Unity,
        /// which keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public class TextAsset(string text) : Object
    {
        public string text { get; } = text;
    }

    public class Renderer : Component
    {
        private Material[] materials = [];
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => [.. materials]; set => materials = [.. value]; }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = [value]; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = [];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Without that flag this always reports OpenGLCore here, where Unity reports the graphics API
    /// the machine actually uses.
    /// </summary>
    public static class SystemInfo
    {
        // Unity reports no graphics device when the process is started with -nographics.
        public static GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
    public enum IndexFormat { UInt16, UInt32 }
}
