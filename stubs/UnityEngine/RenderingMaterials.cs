// Stand-in for the engine's shaders, materials and property blocks: they keep the values set on them and draw nothing.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;

    /// <summary>Named shader with the property names it declares; Find sees every live one.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<Shader> all = new List<Shader>();
        readonly HashSet<int> declared = new HashSet<int>();

        public Shader(string name, params string[] properties) : this(name, 2000, properties) { }

        /// <summary>
        /// Unity gives Shader no public constructor, only lookups such as Find; here each shader is
        /// built from a name and the property names it declares, and the shorter form takes queue
        /// 2000, Unity's Geometry queue.
        /// </summary>
        public Shader(string name, int renderQueue, params string[] properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            foreach (string property in properties) declared.Add(PropertyToID(property));
            lock (all) all.Add(this);
        }

        public int renderQueue { get; }

        /// <summary>
        /// Only shaders built in this process and not yet destroyed can be found; Unity's Find also
        /// loads shaders from the project by name, which this stub never does, though both give
        /// null for an unknown name.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (all)
            {
                all.RemoveAll(shader => shader == null);
                return all.Find(shader => shader.name == name);
            }
        }

        /// <summary>Ids are handed out once per distinct name for the life of the process.</summary>
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids.Add(name, id = ids.Count + 1);
                return id;
            }
        }

        internal bool Declares(int id) => declared.Contains(id);
    }

    /// <summary>
    /// Values keyed by an int id, in plain lists: Instantiate copies an engine object's lists
    /// but would share a dictionary between the original and the clone.
    /// </summary>
    internal sealed class ValueMap<T>
    {
        List<int> keys = new List<int>();
        List<T> values = new List<T>();

        public bool Has(int id) => keys.Contains(id);

        public bool TryGet(int id, out T value)
        {
            int index = keys.IndexOf(id);
            value = index >= 0 ? values[index] : default;
            return index >= 0;
        }

        public void Set(int id, T value)
        {
            int index = keys.IndexOf(id);
            if (index >= 0) values[index] = value;
            else
            {
                keys.Add(id);
                values.Add(value);
            }
        }

        public void Remove(int id)
        {
            int index = keys.IndexOf(id);
            if (index < 0) return;
            keys.RemoveAt(index);
            values.RemoveAt(index);
        }

        public void Clear()
        {
            keys.Clear();
            values.Clear();
        }

        public void CopyFrom(ValueMap<T> other)
        {
            keys = new List<int>(other.keys);
            values = new List<T>(other.values);
        }
    }

    /// <summary>Typed shader property values keyed by property id, shared by materials and property blocks.</summary>
    internal sealed class PropertySheet
    {
        readonly ValueMap<object> values = new ValueMap<object>();

        public bool Has(int id) => values.Has(id);
        public void Set(int id, object value) => values.Set(id, value);
        public T Get<T>(int id) => values.TryGet(id, out object value) && value is T typed ? typed : default;
        public void Clear() => values.Clear();
        public void CopyFrom(PropertySheet other) => values.CopyFrom(other.values);
    }

    public sealed class Material : Object
    {
        internal readonly PropertySheet sheet = new PropertySheet();
        int queue = -1;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            sheet.CopyFrom(source.sheet);
        }

        public Shader shader { get; set; }

        /// <summary>-1 (the default) follows the shader's queue.</summary>
        public int renderQueue
        {
            get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000;
            set => queue = value;
        }

        // URP shaders name their main texture _BaseMap; older ones _MainTex.
        string MainTexture => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";

        public Texture mainTexture { get => GetTexture(MainTexture); set => SetTexture(MainTexture, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexture); set => SetTextureScale(MainTexture, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexture); set => SetTextureOffset(MainTexture, value); }

        public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => sheet.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => sheet.Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => sheet.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => sheet.Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => sheet.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => sheet.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        // Scale and offset live together as the texture's (scale.xy, offset.xy) "_ST" vector, default (1,1,0,0).
        Vector4 ScaleOffset(string name)
        {
            int id = Shader.PropertyToID(name + "_ST");
            return sheet.Has(id) ? sheet.Get<Vector4>(id) : new Vector4(1f, 1f, 0f, 0f);
        }

        public Vector2 GetTextureScale(string name) { Vector4 st = ScaleOffset(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = ScaleOffset(name); return new Vector2(st.z, st.w); }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = ScaleOffset(name);
            sheet.Set(Shader.PropertyToID(name + "_ST"), new Vector4(value.x, value.y, st.z, st.w));
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = ScaleOffset(name);
            sheet.Set(Shader.PropertyToID(name + "_ST"), new Vector4(st.x, st.y, value.x, value.y));
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new PropertySheet();

        public void Clear() => sheet.Clear();

        public void SetFloat(int nameID, float value) => sheet.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => sheet.Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => sheet.Set(nameID, value);
        public Color GetColor(int nameID) => sheet.Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => sheet.Set(nameID, value);
        public Vector4 GetVector(int nameID) => sheet.Get<Vector4>(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetMatrix(int nameID, Matrix4x4 value) => sheet.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => sheet.Set(nameID, value);
        public Texture GetTexture(int nameID) => sheet.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }
}
