// Stand-in for the engine's rendering types: lights, cameras, renderers, materials, shaders and render settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType
    {
        Spot, Directional, Point
    }

    public enum FogMode
    {
        Linear = 1, Exponential, ExponentialSquared
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
        public int cullingMask = -1;
    }

    public class Camera : Behaviour
    {
        public Color backgroundColor;

        public static Camera main
        {
            get
            {
                foreach (var g in GameObject.All)
                {
                    var c = g.tag == "MainCamera" && g.activeInHierarchy ? g.GetComponent<Camera>() : null;
                    if (c != null && c.enabled)
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color fogColor = Color.gray, ambientLight;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static float fogDensity = 0.01f, fogStartDistance, fogEndDistance = 300f;
        public static Material skybox;
    }

    public class Renderer : Component
    {
        private Material _shared, _own;

        public Material sharedMaterial
        {
            get => _shared;
            set => _shared = value;
        }

        // The first read gives the renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!(_shared is null) && !ReferenceEquals(_shared, _own))
                {
                    _own = _shared = new Material(_shared) { name = _shared.name + " (Instance)" };
                }
                return _shared;
            }
            set => _shared = value;
        }

        /// <summary>
        /// Gives a zero-size box at the transform's position, unlike Unity, which bounds the
        /// rendered geometry in world space.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
    }

    public class LineRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        // Stand-in only: makes a shader that Find can return.
        public Shader(string name)
        {
            this.name = name;
            lock (_shaders)
            {
                _shaders[name] = this;
            }
        }

        /// <summary>
        /// Finds only shaders made with the constructor above, whereas Unity looks the name up
        /// among the shaders included in the player.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (_shaders)
            {
                return name != null && _shaders.TryGetValue(name, out var s) && s != null ? s : null;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id))
                {
                    _ids[name] = id = _ids.Count + 1;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }

        public void SetVector(int id, Vector4 v) => _values[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public Vector4 GetVector(int id) => Get<Vector4>(id);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetFloat(int id, float f) => _values[id] = f;
        public void SetFloat(string name, float f) => SetFloat(Shader.PropertyToID(name), f);
        public float GetFloat(int id) => Get<float>(id);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetTexture(int id, Texture t) => _values[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public Texture GetTexture(int id) => Get<Texture>(id);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        private T Get<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default(T);
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        private byte[] _data;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }

        // Keeps the file's bytes as they are; nothing is decoded.
        public bool LoadImage(byte[] data)
        {
            _data = data;
            return data != null;
        }

        public byte[] GetRawTextureData() => _data;
    }

    public class AudioClip : Object
    {
    }

    public class TextAsset : Object
    {
        private readonly byte[] _bytes;

        public TextAsset(string text)
        {
            _bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
        }

        public TextAsset(byte[] bytes)
        {
            _bytes = bytes ?? new byte[0];
        }

        public string text => System.Text.Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
    }
}
