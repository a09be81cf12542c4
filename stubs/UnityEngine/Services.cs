// Stand-in for the engine's services: logging, player prefs, application paths, resources, asset bundles and WWW.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory and vanish when the process ends, whereas Unity saves them to
        /// disk.
        /// </summary>
        private static readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (_ints)
            {
                return _ints.TryGetValue(key, out int v) ? v : defaultValue;
            }
        }

        public static void SetInt(string key, int value)
        {
            lock (_ints)
            {
                _ints[key] = value;
            }
        }

        public static void DeleteAll()
        {
            lock (_ints)
            {
                _ints.Clear();
            }
        }
    }

    public static class Application
    {
        private static readonly string _root = Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath);

        public static string dataPath => _root + "/Data";
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static string persistentDataPath => Directory.CreateDirectory(_root + "/Persistent").FullName;
    }

    public class AsyncOperation
    {
        /// <summary>
        /// Always true because each request finishes when it is made, whereas Unity's operations
        /// complete in a later frame.
        /// </summary>
        public bool isDone => true;
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>
        /// Reads a file from a folder on disk and can give only a TextAsset, whereas Unity loads
        /// assets of any type that were built into the player.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest();
            string full = Application.dataPath + "/Resources/" + path, dir = Path.GetDirectoryName(full);
            if (Directory.Exists(dir) && (type == null || type.IsAssignableFrom(typeof(TextAsset))))
            {
                string file = Directory.GetFiles(dir, Path.GetFileName(full) + ".*").OrderBy(f => f).FirstOrDefault();
                if (file != null)
                {
                    request.asset = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(full) };
                }
            }
            return request;
        }

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    // A bundle is a zip archive read into memory; each entry is an asset named by its file name without extension.
    public class AssetBundle : Object
    {
        private Dictionary<string, byte[]> _entries = new Dictionary<string, byte[]>();

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
                    foreach (var e in zip.Entries.Where(e => e.Name != ""))
                    {
                        using (var s = e.Open())
                        using (var m = new MemoryStream())
                        {
                            s.CopyTo(m);
                            string key = Path.GetFileNameWithoutExtension(e.Name);
                            if (!bundle._entries.ContainsKey(key))
                            {
                                bundle._entries[key] = m.ToArray();
                            }
                        }
                    }
                    request.assetBundle = bundle;
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
            }
            return request;
        }

        public Object LoadAsset(string name, Type type)
        {
            return name != null && _entries.TryGetValue(name, out var bytes) && (type == null || type.IsAssignableFrom(typeof(TextAsset)))
                ? new TextAsset(bytes) { name = name } : null;
        }

        /// <summary>
        /// The flag is ignored here; in Unity, true also destroys the assets already loaded from
        /// the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            _entries.Clear();
        }
    }

    // Loads file:// and http(s):// urls synchronously when made.
    public class WWW : IDisposable
    {
        private readonly byte[] _bytes;

        public WWW(string url)
        {
            this.url = url;
            try
            {
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    _bytes = File.ReadAllBytes(Uri.UnescapeDataString(url.Substring(7)));
                }
                else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.KeepAlive = false;
                    using (var response = request.GetResponse())
                    using (var s = response.GetResponseStream())
                    using (var m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        _bytes = m.ToArray();
                    }
                }
                else
                {
                    error = "Unsupported URL: " + url;
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                error = (int)r.StatusCode + " " + r.StatusDescription;
                r.Close();
            }
            catch (Exception e) when (e is IOException || e is WebException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                error = e.Message;
            }
        }

        public string url { get; }
        public bool isDone => true;
        public string error { get; }
        public byte[] bytes => _bytes ?? new byte[0];
        public string text => Encoding.UTF8.GetString(bytes);

        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(2, 2);
                t.LoadImage(bytes);
                return t;
            }
        }

        public void Dispose()
        {
        }
    }

    public static class WWWAudioExtensions
    {
        /// <summary>
        /// The clip holds no audio data in this stub, whereas Unity decodes the downloaded sound.
        /// </summary>
        public static AudioClip GetAudioClip(this WWW www) => www.error == null ? new AudioClip { name = Path.GetFileNameWithoutExtension(www.url) } : null;
    }
}
