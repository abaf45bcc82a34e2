// Stand-in for UnityEngine's Material, MaterialPropertyBlock and Shader: plain data, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        public Shader shader;
        public string[] shaderKeywords = new string[0];
        public Color color;
        public Texture mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        // The two properties this stand-in keeps.
        public bool HasProperty(string name) => name == "_Color" || name == "_MainTex";
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public bool isEmpty => _properties.Count == 0;

        public void SetColor(string name, Color value) => _properties[name] = value;

        internal void Clear() => _properties.Clear();

        internal MaterialPropertyBlock Copy()
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<string, object> p in other._properties)
                _properties[p.Key] = p.Value;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        // Every name is found: one shader object per name.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a name it does not know, but this stub makes and
            // keeps a new shader for any name.
            if (!Known.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                Known[name] = shader;
            }
            return shader;
        }
    }
}
