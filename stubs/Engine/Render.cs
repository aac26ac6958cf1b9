// Stand-in for the engine's rendering, audio and immediate-mode GUI: meshes keep their geometry, shaders know their properties, sounds and labels are reported.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Geometry = 2000 }
}
namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public struct CombineInstance { public Mesh mesh; public Matrix4x4 transform; }
    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0]; public Vector2[] uv = new Vector2[0]; public int[] triangles = new int[0];
        public Rendering.IndexFormat indexFormat; public Bounds bounds;
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The channel is ignored, so every SetUVs call overwrites one shared array, whereas Unity
        /// keeps a separate array for each UV channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uv = list.ToArray();
        /// <summary>
        /// The submesh index is ignored and the list replaces all triangles, so the mesh has a
        /// single index list, unlike Unity's per-submesh lists.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        /// <summary>Normals are not kept: nothing here is lit.</summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max); bounds = new Bounds((min + max) * .5f, max - min);
        }
        public void CombineMeshes(CombineInstance[] parts, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var t = new List<int>(); var u = new List<Vector2>();
            foreach (var part in parts)
            {
                t.AddRange(part.mesh.triangles.Select(i => i + v.Count));
                v.AddRange(part.mesh.vertices.Select(p => useMatrices ? part.transform.MultiplyPoint(p) : p));
                u.AddRange(part.mesh.uv.Length == part.mesh.vertices.Length ? part.mesh.uv : new Vector2[part.mesh.vertices.Length]);
            }
            vertices = v.ToArray(); triangles = t.ToArray(); uv = u.ToArray();
        }
        /// <summary>Unit cube, a 2-high cylinder of radius 0.5, or a sphere of radius 0.5, in coarse rings.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var mesh)) return mesh;
            mesh = new Mesh { name = type.ToString() }; var v = new List<Vector3>(); var t = new List<int>();
            if (type == PrimitiveType.Cube)
            {
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f));
                t.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
            }
            else
            {
                const int sides = 12; int rings = type == PrimitiveType.Cylinder ? 2 : 7;
                for (int r = 0; r < rings; r++)
                {
                    float y = type == PrimitiveType.Cylinder ? r * 2 - 1 : -.5f * MathF.Cos(MathF.PI * r / (rings - 1));
                    float radius = type == PrimitiveType.Cylinder ? .5f : MathF.Sqrt(Math.Max(0, .25f - y * y));
                    for (int s = 0; s < sides; s++) v.Add(new Vector3(radius * MathF.Cos(2 * MathF.PI * s / sides), y, radius * MathF.Sin(2 * MathF.PI * s / sides)));
                }
                for (int r = 0; r + 1 < rings; r++) for (int s = 0; s < sides; s++)
                    {
                        int a = r * sides + s, b = r * sides + (s + 1) % sides;
                        t.AddRange(new[] { a, a + sides, b, b, a + sides, b + sides });
                    }
            }
            mesh.vertices = v.ToArray(); mesh.triangles = t.ToArray(); mesh.RecalculateBounds();
            return primitives[type] = mesh;
        }
    }
    public class Renderer : Component { [SerializeField] bool m_Enabled = true; public bool enabled { get => m_Enabled; set => m_Enabled = value; } public Material sharedMaterial; }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class Shader : Object
    {
        internal string[] properties;
        /// <summary>Knows the two pipeline shaders the plugin asks for.</summary>
        public static Shader Find(string name) =>
            name == "HDRP/Lit" ? new Shader { name = name, properties = new[] { "_BaseColor", "_BaseColorMap", "_Metallic", "_Smoothness" } } :
            name == "HDRP/Unlit" ? new Shader { name = name, properties = new[] { "_UnlitColor", "_UnlitColorMap" } } : null;
    }
    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader; public Texture mainTexture; public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? (Texture)v : null;
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public class Texture : Object { public int width, height; public TextureWrapMode wrapMode; public FilterMode filterMode; }
    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mip chain are ignored and no pixel storage is made; only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
    }
    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG header; other bytes fail.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Unity's LoadImage also takes JPEG data and decodes the pixels; here only width and
            // height come out of the data.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.width = Int(16); texture.height = Int(20); return true;
        }
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture; public Rect rect; public Vector2 pivot; public float pixelsPerUnit;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }
    public sealed class AudioClip : Object
    {
        public float[] samples; public int channels, frequency;
        public float length => samples.Length / (float)channels / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples) { if (offsetSamples + data.Length > samples.Length) return false; Array.Copy(data, 0, samples, offsetSamples, data.Length); return true; }
    }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true; public float spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1, volume = 1;
        public AudioRolloffMode rolloffMode; public AudioClip clip;
        /// <summary>
        /// Nothing is heard: Play only reports the clip's name and the source's position through
        /// World.Report, and a source with no clip reports nothing.
        /// </summary>
        public void Play() { if (clip) World.Report($"[Sound] {clip.name} at {transform.position}"); }
    }
    public sealed class Camera : Behaviour { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode; public Camera worldCamera;
        /// <summary>
        /// Empty here, so no layout is done, whereas Unity's ForceUpdateCanvases rebuilds canvas
        /// layout.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
    public sealed class CanvasGroup : Component { public float alpha = 1; public bool interactable = true, blocksRaycasts = true; }
    public sealed class Animator : Behaviour { }
    /// <summary>
    /// These are fixed at 1920 by 1080 and can be set, whereas Unity's Screen.width and
    /// Screen.height are read-only and follow the real display.
    /// </summary>
    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public sealed class GUIStyle
    {
        public TextAnchor alignment; public FontStyle fontStyle; public bool wordWrap; public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap; fontSize = other.fontSize; }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }
    public static class GUI
    {
        /// <summary>What OnGUI drew this frame: "box", "label" with its text, or "texture".</summary>
        public static readonly List<(string Kind, Rect Rect, string Text)> Drawn = new List<(string, Rect, string)>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static void Box(Rect rect, string text) => Drawn.Add(("box", rect, text));
        /// <summary>
        /// The style is ignored and nothing is rendered; as with Box and DrawTexture, the call only
        /// adds an entry to Drawn.
        /// </summary>
        public static void Label(Rect rect, string text, GUIStyle style) => Drawn.Add(("label", rect, text));
        public static void DrawTexture(Rect rect, Texture texture) => Drawn.Add(("texture", rect, ""));
    }
}
