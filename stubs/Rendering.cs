// A stand-in for Unity's API, written for this game: renderers, materials, textures, the camera and
// sound as plain state. Nothing is drawn and nothing is heard; played clips are listed in Host.Played.
using System;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Repeat }

    public class Renderer : Component
    {
        private Material[] slots = new Material[0];
        private readonly HashSet<Material> ownCopies = new HashSet<Material>();

        public bool enabled { get; set; } = true;

        /// <summary>The first slot; reading it gives this renderer's own copy.</summary>
        public Material material
        {
            get { Material[] all = materials; return all.Length > 0 ? all[0] : null; }
            set { if (slots.Length == 0) slots = new Material[1]; slots[0] = value; }
        }

        /// <summary>Reading gives this renderer's own copies, named "X (Instance)"; the array must be assigned back.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == null || ownCopies.Contains(slots[i])) continue;
                    slots[i] = new Material(slots[i]) { name = slots[i].name + " (Instance)" };
                    ownCopies.Add(slots[i]);
                }
                return (Material[])slots.Clone();
            }
            set => slots = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// Find in this stub makes a new shader for any name, unlike Unity, which returns null when no
    /// shader of that name is loaded.
    /// </summary>
    public class Shader : Object
    {
        /// <summary>Every shader name is found.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            mainTextureOffset = source.mainTextureOffset;
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }

        /// <summary>
        /// Only these three names count as properties, whatever the shader, unlike Unity, where the
        /// answer depends on the material's shader.
        /// </summary>
        public bool HasProperty(string propertyName) => propertyName == "_MainTex" || propertyName == "_Color" || propertyName == "_EmissionColor";
        public void SetColor(string propertyName, Color color) => colors[propertyName] = color;
        public Color GetColor(string propertyName) => colors.TryGetValue(propertyName, out Color c) ? c : Color.black;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { pixels = new Color32[width * height]; }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        /// <summary>
        /// An empty body in this stub: Unity's Apply uploads the set pixels to the GPU, here
        /// nothing is uploaded.
        /// </summary>
        public void Apply() { }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float startedAt;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Pitch is stored but isPlaying ignores it, so a clip counts as playing for its full
        /// length at any pitch, unlike Unity, where a higher pitch ends it sooner.
        /// </summary>
        public float pitch { get; set; } = 1f;

        /// <summary>From Play until Stop, or until a clip that does not loop has run its length.</summary>
        public bool isPlaying => playing && (loop || clip == null || Time.time - startedAt < clip.length);

        public void Play()
        {
            playing = true;
            startedAt = Time.time;
            Host.Played.Add(clip);
        }

        public void Stop() => playing = false;
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) => Host.Played.Add(oneShot);
        public static void PlayClipAtPoint(AudioClip oneShot, Vector3 position, float volume = 1f) => Host.Played.Add(oneShot);
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Fixed values in this stub; Unity's ViewportPointToRay uses the camera's own fieldOfView
        /// and the screen's aspect.
        /// </summary>
        private const float FieldOfView = 60f;
        private const float Aspect = 16f / 9f;

        /// <summary>The first active camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        public Ray ViewportPointToRay(Vector3 viewportPoint)
        {
            float tan = MathF.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((viewportPoint.x - 0.5f) * 2f * tan * Aspect, (viewportPoint.y - 0.5f) * 2f * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    /// <summary>Editor drawing: nothing to do at run time.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
