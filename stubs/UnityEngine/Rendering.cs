// Stand-in for the Unity engine's rendering members. Nothing is drawn: meshes, materials,
// shaders, renderers and property blocks only hold the values the plugin gives them.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Transparent = 3000 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];

        /// <summary>Reads and writes copy the array, as the engine does.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])vertexArray.Clone(); }
            set { vertexArray = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }

        public void SetVertices(List<Vector3> values) { vertices = values.ToArray(); }
        public void SetNormals(List<Vector3> values) { normals = values.ToArray(); }
        public void SetTriangles(List<int> values, int submesh) { triangles = values.ToArray(); }
        /// <summary>
        /// Empty here, unlike Unity, where RecalculateNormals computes normals from the triangles;
        /// the normals keep whatever was last set.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
        public void MarkDynamic() { }
    }

    public sealed class Shader : Object
    {
        public bool isSupported { get; private set; }

        /// <summary>Every name gives a supported shader.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a name that matches no shader; here any name gives a new,
            // supported shader.
            return new Shader { name = name, isSupported = true };
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
        }

        public int renderQueue { get; set; }

        public Color color
        {
            get { return colors.TryGetValue("_Color", out Color value) ? value : new Color(1f, 1f, 1f, 1f); }
            set { colors["_Color"] = value; }
        }

        /// <summary>
        /// True only for colours set on this material; Unity answers from the shader's properties.
        /// </summary>
        public bool HasProperty(string name)
        {
            return colors.ContainsKey(name);
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            Copy(block, properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            Copy(properties, block);
        }

        private static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            to.colors.Clear();
            foreach (KeyValuePair<string, Color> entry in from.colors) to.colors[entry.Key] = entry.Value;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }
}
