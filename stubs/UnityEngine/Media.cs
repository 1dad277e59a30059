// Stand-in for the Unity engine's audio, animation, particles, lights, renderers, materials and
// textures (no Unity engine can be had here). Nothing is drawn or heard: each keeps plain state that
// can be read back. Texture2D holds real pixels, rows bottom-up as in Unity, and decodes PNG files
// with StbImageSharp.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip name this source played, in order.</summary>
        public static readonly List<string> Played = new List<string>();

        public AudioClip clip;
        public float pitch = 1f;
        public float volume = 1f;
        public bool spatialize;
        /// <summary>
        /// This stays true after Play until Stop is called, since no clip ever ends here. In Unity
        /// it turns false once a non-looping clip finishes.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) => Played.Add(clip ? clip.name : "null");

        public void Play()
        {
            isPlaying = true;
            Played.Add(clip ? clip.name : "null");
        }

        public void Stop() => isPlaying = false;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => Played.Add(clip ? clip.name : "null");
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        /// <summary>The triggers set, in order.</summary>
        public readonly List<string> Triggers = new List<string>();

        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;
        public void SetTrigger(string name) => Triggers.Add(name);
    }

    public class ParticleSystem : Component
    {
        public void Play() { }
        public void Stop() { }
    }

    public class Light : Behaviour { }

    public class Camera : Behaviour { }

    public class Texture : Object { }

    public class Material : Object
    {
        public Texture mainTexture;
        public Material() { }
        /// <summary>
        /// Only the name and main texture are copied here. Unity's copy constructor also copies the
        /// shader and every material property.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> blendShapes = new Dictionary<int, float>();
        public void SetBlendShapeWeight(int index, float value) => blendShapes[index] = value;
        public float GetBlendShapeWeight(int index) => blendShapes.TryGetValue(index, out float value) ? value : 0f;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureFormat format { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Out-of-range x and y are always clamped to the edge here. Unity clamps or repeats them
        /// according to the texture's wrap mode.
        /// </summary>
        private int Index(int x, int y) => Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1);

        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    block[j * blockWidth + i] = pixels[(y + j) * width + x + i];
            return block;
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) =>
            SetPixels32(x, y, blockWidth, blockHeight, colors.Select(c => (Color32)c).ToArray());

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }

        public void Apply() { }

        /// <summary>Decodes a PNG (or other image) and takes its size; row 0 is the image's bottom line.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int src = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
                }
            return true;
        }
    }
}

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public class LookAtConstraint : Behaviour
    {
        public float weight = 1f;
        public List<ConstraintSource> sources = new List<ConstraintSource>();
        public ConstraintSource GetSource(int index) => sources[index];
        public void SetSource(int index, ConstraintSource source) => sources[index] = source;
    }
}
