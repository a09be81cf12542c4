using UnityEngine;
using System.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace EVVONEX.Unity
{
    public static class AssetManager
    {
        private static readonly string FileUrlPrefix = "file://";
        public const int MaxActiveWWWRequests = 4;
        public const int MaxLoadingBytes = 1024 * 1024 * 8;
        private static int _numWWWRequests = 0;

        private static bool _runCleanupPass = false;
        private static bool _runGarbageCollection = false;
        private static Dictionary<string, IAssetRequest> _baseRequests = new Dictionary<string, IAssetRequest>();
        private static List<IAssetRequest> _pendingRequests = new List<IAssetRequest>();
        private static List<IAssetRequest> _activeRequests = new List<IAssetRequest>();
        private static List<IAssetRequest> _requestInstances = new List<IAssetRequest>();
        private static List<IAssetRequest> _multiAssetRequests = new List<IAssetRequest>();
        private static List<IAssetRequest> _notifiers = new List<IAssetRequest>();
        private static List<IAssetRequest> _removalsToCleanup = new List<IAssetRequest>();
        private static List<IAssetRequest> _retainedRequests = new List<IAssetRequest>();

        private static Stack<RequestCache> _cacheStack = new Stack<RequestCache>();

        private static bool _unloadUnusedResources = false;
        private static AsyncOperation _unloadUnusedResourcesOp = null;
        private static Stopwatch _unloadUnusedResourcesStopwatch = new Stopwatch();
        public static System.Action<long> ReportUnloadUnusedResourcesTime;

        private static string _persistentDataPath;
        private static HashSet<string> _builtInAssets = new HashSet<string>();

        private static Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();

        public static readonly HashSet<string> RequiredCacheKeys = new HashSet<string>();

        public static bool EnableLog
        {
            get { return PlayerPrefs.GetInt("BFAssetManagerEnableLog", 0) != 0; }
            set { PlayerPrefs.SetInt("BFAssetManagerEnableLog", value ? 1 : 0); }
        }
        public static string AssetUrlBase { get; set; }
        public static AssetManifest Manifest { get; set; }
        public static long Timestamp { get { return _stopwatch.ElapsedMilliseconds; } }
        public static long BundleLoadingSize { get; private set; }
        public static long MaxBundleLoadingSize { get; private set; }

        static AssetManager()
        {
            _persistentDataPath = GetPersistentDataPath();
            InitializeDownloadDirectory();
            InitializeBuiltInAssets();
        }
        private static string GetPersistentDataPath()
        {
            return Application.persistentDataPath + "/DownloadableContent";
        }
        public static void InitializeBuiltInAssets()
        {
            BuiltInAssetPath = Application.streamingAssetsPath;
            BuiltInAssetUrl = FileUrlPrefix + BuiltInAssetPath;
            if (Directory.Exists(BuiltInAssetPath))
            {
                var files = Directory.GetFiles(BuiltInAssetPath);
                for (int i = 0; i < files.Length; ++i)
                {
                    _builtInAssets.Add(Path.GetFileName(files[i]));
                }
            }
        }
        public static void InitializeDownloadDirectory()
        {
            Directory.CreateDirectory(GetCachePath("meta/unpacked"));
            Directory.CreateDirectory(UnpackedContentCachePath);
            Directory.CreateDirectory(PackedContentCachePath);
        }
        public static string PlatformTag
        {
#if UNITY_IPHONE
            get { return "ios"; }
#else
            get { return "android"; }
#endif
        }
        public static void PushCache(object owner)
        {
            _cacheStack.Push(new RequestCache(owner));
        }
        public static void PopCache(object owner)
        {
            while (_cacheStack.Count > 0)
            {
                var cache = _cacheStack.Pop();
                cache.Cleanup();
                if (cache.owner == owner) break;
            }
        }
        public static IAssetRequest<AssetBundle> LoadAssetBundle(string assetName, Action<IAssetRequest<AssetBundle>> callback = null)
        {
            if (EnableLog)
            {
                Debug.Log(string.Format("Requesting asset bundle {0} - {1}",
                                        assetName, Timestamp));
            }
            var request = FindOrCreateBaseAssetRequest<AssetBundle>(assetName, callback);
            request.Retain();
            return request;
        }
        public static IAssetRequest<T> RequestAsset<T>(string assetName, Action<IAssetRequest<T>> callback = null) where T : class
        {
            if (EnableLog)
            {
                Debug.Log(string.Format("Requesting asset {0}<{1}> - {2}",
                                        assetName, typeof(T).Name, Timestamp));
            }
            var baseRequest = FindOrCreateBaseAssetRequest<T>(assetName);
            if (_cacheStack.Count > 0)
            {
                _cacheStack.Peek().AddRequest(baseRequest);
            }

            var request = new AssetRequestInstance<T>(baseRequest, callback);
            if (request != null)
            {
                if (EnableLog)
                {
                    Debug.Log(string.Format("Created asset request instance {0}<{1}> - {2}",
                                          assetName, typeof(T).Name, Timestamp));
                }
                request.Start();
                _requestInstances.Add(request);
            }
            return request;
        }
        public static void CancelAssetRequest(IAssetRequest request)
        {
            if (request != null)
            {
                request.Cancel();
            }
        }
        public static void RunCleanupPass()
        {
            _runCleanupPass = true;
        }
        public static void RunGarbageCollection()
        {
            _runGarbageCollection = true;
        }
        public static void RunUnloadUnusedResources()
        {
            _unloadUnusedResources = true;
        }
        public static MultiAssetRequest WaitForAssets(IAssetRequest[] requests, bool retainRequests, Action<MultiAssetRequest> callback = null)
        {
            var request = new MultiAssetRequest(requests, retainRequests, callback);
            _multiAssetRequests.Add(request);
            return request;
        }
        private static void UpdateNotifyList(List<IAssetRequest> requests, List<IAssetRequest> notifiers)
        {
            for (int i = requests.Count, j = 0; j < i; ++j)
            {
                var request = requests[j];
                if (request.status > AssetRequestStatus.Loading)
                {
                    notifiers.Add(request);
                }
            }
        }
        private static int UpdateRemovalList(Dictionary<string, IAssetRequest> requests, List<IAssetRequest> removalList, Predicate<IAssetRequest> predicate)
        {
            List<string> keysToRemove = null;
            foreach (var pair in requests)
            {
                if (predicate(pair.Value))
                {
                    keysToRemove = keysToRemove ?? new List<string>();
                    keysToRemove.Add(pair.Key);
                    removalList.Add(pair.Value);
                }
            }
            if (keysToRemove == null) return 0;
            for (int i = 0; i < keysToRemove.Count; ++i)
            {
                requests.Remove(keysToRemove[i]);
            }
            return keysToRemove.Count;
        }
        private static int UpdateRemovalList(List<IAssetRequest> requests, List<IAssetRequest> removalList, Predicate<IAssetRequest> predicate)
        {
            int i = 0, count = 0;
            IAssetRequest req = null;
            while (i < requests.Count)
            {
                req = requests[i];
                if (!predicate(req))
                {
                    ++i;
                    ++count;
                    continue;
                }
                removalList.Add(req);
                requests.RemoveAt(i);
            }
            return count;
        }
        private static void UpdateRequests(List<IAssetRequest> requests)
        {
            for (int i = requests.Count, j = 0; j < i; ++j)
            {
                requests[j].Update();
            }
        }
        private static void CleanupRequests(List<IAssetRequest> requests, List<IAssetRequest> retainedRequests)
        {
            int i = requests.Count;
            if (i > 0)
            {
                for (int j = 0; j < i; ++j)
                {
                    var request = requests[j];
                    if (request.refCount > 0 && retainedRequests != null)
                    {
                        retainedRequests.Add(request);
                    }
                    else
                    {
                        request.Cleanup();
                    }
                }
                requests.Clear();
            }
        }
        private static void NotifyRequestListeners(List<IAssetRequest> requests)
        {
            for (int i = requests.Count, j = 0; j < i; ++j)
            {
                try
                {
                    var request = requests[j];
                    if (request.status == AssetRequestStatus.Failed && !string.IsNullOrEmpty(request.error))
                    {
                        Debug.LogException(new Exception("Failed to load asset: " + request.assetName + "\n" + request.error));
                    }
                    requests[j].Notify();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
            requests.Clear();
        }
        public static void Cleanup()
        {
            foreach (var pair in _baseRequests)
            {
                var req = pair.Value;
                req.Cancel();
                req.Cleanup();
            }
            _multiAssetRequests.Clear();
            _activeRequests.Clear();
            _numWWWRequests = 0;
            BundleLoadingSize = 0;
            _pendingRequests.Clear();
            _baseRequests.Clear();
            _requestInstances.Clear();
            _retainedRequests.Clear();
            RunUnloadUnusedResources();
            RunGarbageCollection();
        }
        private static void CleanupAndGarbageCollect()
        {
            if (_runCleanupPass)
            {
                _runCleanupPass = false;
                UpdateRemovalList(_retainedRequests, _removalsToCleanup, req => req.refCount <= 0);
                CleanupRequests(_removalsToCleanup, null);
                UpdateRemovalList(_baseRequests, _removalsToCleanup, req => req.status > AssetRequestStatus.Loading && !(req.refCount > 0));
                CleanupRequests(_removalsToCleanup, null);
            }
            if (_unloadUnusedResourcesOp != null && _unloadUnusedResourcesOp.isDone)
            {
                _unloadUnusedResourcesOp = null;
                if (_unloadUnusedResourcesStopwatch.IsRunning)
                {
                    long time = _unloadUnusedResourcesStopwatch.ElapsedMilliseconds;
                    _unloadUnusedResourcesStopwatch.Stop();
                    if (ReportUnloadUnusedResourcesTime != null)
                    {
                        ReportUnloadUnusedResourcesTime(time);
                    }
                }
            }
            if (_unloadUnusedResources && _unloadUnusedResourcesOp == null)
            {
                _unloadUnusedResourcesStopwatch.Reset();
                _unloadUnusedResourcesStopwatch.Start();
                _unloadUnusedResourcesOp = Resources.UnloadUnusedAssets();
                _unloadUnusedResources = false;
            }
            if (_runGarbageCollection && _unloadUnusedResourcesOp == null)
            {
                GC.Collect();
                _runGarbageCollection = false;
            }
        }
        public static void Update()
        {
            if (_activeRequests.Count == 0 &&
                _requestInstances.Count == 0 &&
                _multiAssetRequests.Count == 0 &&
                _pendingRequests.Count == 0)
            {
                return;
            }
            UpdateRequests(_activeRequests);

            UpdateRequests(_requestInstances);
            UpdateRequests(_multiAssetRequests);

            UpdateNotifyList(_activeRequests, _notifiers);
            UpdateNotifyList(_requestInstances, _notifiers);
            UpdateNotifyList(_pendingRequests, _notifiers);
            UpdateNotifyList(_multiAssetRequests, _notifiers);

            UpdateRemovalList(_multiAssetRequests, _removalsToCleanup, req => req.status > AssetRequestStatus.Loading);
            UpdateRemovalList(_requestInstances, _removalsToCleanup, req => req.status > AssetRequestStatus.Loading);

            _pendingRequests.RemoveAll(req => req.status > AssetRequestStatus.CheckingCache);
            _activeRequests.RemoveAll(req =>
            {
                if (req.status > AssetRequestStatus.Loading)
                {
                    if (req.isRemoteRequest)
                    {
                        --_numWWWRequests;
                    }
                    AssetBundleFileRequest bundleReq = req as AssetBundleFileRequest;
                    if (bundleReq != null)
                    {
                        BundleLoadingSize -= bundleReq.bundle.size;
                    }
                    return true;
                }
                return false;
            });

            NotifyRequestListeners(_notifiers);
            CleanupRequests(_removalsToCleanup, _retainedRequests);

            int num = 0;
            for (int i = 0; i < _pendingRequests.Count; ++i)
            {
                var req = _pendingRequests[i];
                if (req.isRemoteRequest)
                {
                    if (_numWWWRequests == MaxActiveWWWRequests)
                        break;
                    else
                        ++_numWWWRequests;
                }
                AssetBundleFileRequest bundleReq = req as AssetBundleFileRequest;
                if (bundleReq != null)
                {
                    BundleLoadingSize += bundleReq.bundle.size;
                }
                _activeRequests.Add(req);
                req.Start();
                ++num;
            }
            if (num > 0)
            {
                _pendingRequests.RemoveRange(0, num);
                if (BundleLoadingSize > MaxBundleLoadingSize)
                {
                    MaxBundleLoadingSize = BundleLoadingSize;
                }
            }
        }
        public static void LateUpdate()
        {
            CleanupAndGarbageCollect();
        }
        public static IAssetRequest<T> FindOrCreateBaseAssetRequest<T>(string assetName, Action<IAssetRequest<T>> callback = null) where T : class
        {
            string assetKey = typeof(AssetBundle).IsAssignableFrom(typeof(T))
                            ? "_package:" + assetName
                            : "_asset:" + typeof(T).FullName + ":" + assetName;
            var request = FindBaseAssetRequest<T>(assetKey);
            if (request != null && callback != null)
            {
                // The existing request keeps its own callback, so this caller is told through an instance.
                var instance = new AssetRequestInstance<T>(request, callback);
                instance.Start();
                _requestInstances.Add(instance);
            }
            if (request == null)
            {
                AssetManifest.BundleEntry manifestEntry = null;
                if (Manifest != null)
                {
                    if (typeof(AssetBundle) == typeof(T)
                       || typeof(byte[]) == typeof(T))
                    {
                        manifestEntry = Manifest.GetBundleByName(assetName);
                    }
                    else
                    {
                        manifestEntry = Manifest.GetBundleContainingAsset(assetName);
                    }
                }

                if (manifestEntry != null)
                {
                    var type = typeof(T);
                    if (typeof(byte[]) == type)
                    {
                        request = RequestFromCacheOrDownload<T>(
                            assetName,
                            AssetUrlForHash(manifestEntry.hash),
                            GetCacheKey(manifestEntry, true),
                            manifestEntry.size,
                            callback);
                    }
                    else if (typeof(AssetBundle) == type)
                    {
                        request = (IAssetRequest<T>)(object)new AssetBundleFileRequest(
                    manifestEntry,
                    (req) => { if (callback != null) callback(req as IAssetRequest<T>); });
                    }
                    else
                    {
                        var baseRequest = FindOrCreateBaseAssetRequest<AssetBundle>(manifestEntry.name);
                        if (baseRequest != null)
                        {
                            request = new AssetBundleItemRequest<T>(
                                assetName,
                                baseRequest,
                                Path.GetFileNameWithoutExtension(assetName),
                                callback);
                        }
                    }
                }
                else if (assetName.StartsWith(FileUrlPrefix))
                {
                    var localFile = string.Format("{0}{1}", FileUrlPrefix,
                                                  Path.GetFullPath(assetName.Remove(0, 7)).Replace('\\', '/'));
                    request = RequestFromCacheOrDownload<T>(assetName, localFile, null, -1, callback);
                }
                else if (assetName.Contains("://"))
                {
                    request = RequestFromCacheOrDownload<T>(assetName, null, null, -1, callback);
                }
                else
                {
                    request = new LocalResourceRequest<T>(assetName, callback);
                }

                if (request != null)
                {
                    if (EnableLog)
                    {
                        Debug.Log(string.Format("Created base asset request {0}<{1}> - {2}",
                                              assetName, typeof(T).Name, Timestamp));
                    }
                    _baseRequests[assetKey] = request;
                    _pendingRequests.Add(request);
                }
            }
            else if (EnableLog)
            {
                Debug.Log(string.Format("Found base asset request {0}<{1}> - {2}",
                                      assetName, typeof(T).Name, Timestamp));
            }
            return request;
        }
        private static IAssetRequest<T> FindBaseAssetRequest<T>(string assetName) where T : class
        {
            IAssetRequest request = null;
            if (_baseRequests.TryGetValue(assetName, out request))
            {
                return request as IAssetRequest<T>;
            }
            return null;
        }
        private static WWWAssetRequest<T> RequestFromCacheOrDownload<T>(
            string assetName,
            string url,
            string cacheKey,
            long expectedCacheSize,
            Action<IAssetRequest<T>> callback) where T : class
        {
            var actualUrl = IsCached(cacheKey ?? assetName, expectedCacheSize)
                          ? FileUrlPrefix + GetCachePath(cacheKey ?? assetName)
                          : (url ?? assetName);
            return new WWWAssetRequest<T>(assetName, actualUrl.Replace(" ", "%20"), callback);
        }

        public static string AssetUrlForHash(string hash)
        {
            if (_builtInAssets.Contains(hash))
            {
                return BuiltInAssetUrl + "/" + hash;
            }
            return AssetUrlBase + "/" + hash;
        }

        public static void ClearCache()
        {
            Directory.Delete(GetCacheDir(), true);
            InitializeDownloadDirectory();
        }

        public static bool IsUnpacked(AssetManifest.DownloadEntry entry)
        {
            if (!entry.packed)
                return IsCached(GetCacheKey(entry, true), entry.size);
            return IsCached("meta/unpacked/" + entry.hash, 0) && IsCached(GetCacheKey(entry, true), -1);
        }

        public static bool IsReadyToUnpack(AssetManifest.DownloadEntry entry)
        {
            return entry.packed && IsCached(GetCacheKey(entry, false), entry.size);
        }

        public static bool IsCached(string key, long expectedSize)
        {
            var fullPath = GetCachePath(key);
            if (File.Exists(fullPath))
            {
                FileInfo info = new FileInfo(fullPath);
                if (info.Length == expectedSize || (expectedSize == -1 && info.Length != 0))
                {
                    return true;
                }
            }
            return false;
        }

        public static string GetCacheDir()
        {
            return _persistentDataPath;
        }
        public static string UnpackedContentCachePath
        {
            get { return GetCachePath("assets"); }
        }
        public static string PackedContentCachePath
        {
            get { return GetCachePath("packed"); }
        }
        public static string BuiltInAssetPath { get; private set; }
        public static string BuiltInAssetUrl { get; private set; }

        public static string GetCacheKey(AssetManifest.DownloadEntry entry, bool unpacked)
        {
            return (unpacked ? "assets/" : "packed/") + entry.hash;
        }
        public static string GetCacheKey(string assetName)
        {
            return assetName.Contains("://") ? assetName.Split(new string[] { "://" }, StringSplitOptions.None)[1] : assetName;
        }
        public static string GetCachePath(AssetManifest.DownloadEntry entry, bool unpacked = false)
        {
            return GetCachePath(GetCacheKey(entry, unpacked));
        }
        public static string GetCachePath(string url)
        {
            var key = GetCacheKey(url);
            return Path.GetFullPath(GetCacheDir() + "/" + key).Replace('\\', '/');
        }

        public static void CacheDownloadedAsset(IAssetRequest request, byte[] bytes, string key = null)
        {
            key = key ?? GetCacheKey(request.assetName);
            if (bytes != null && !string.IsNullOrEmpty(key) && !key.StartsWith(FileUrlPrefix))
            {
                var fileName = GetCachePath(key);
                var dirName = Path.GetDirectoryName(fileName);
                Directory.CreateDirectory(dirName);
                try
                {
                    File.WriteAllBytes(fileName, bytes);
                    RequiredCacheKeys.Add(key);
                }
                catch (Exception)
                {
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                    throw;
                }
            }
        }

        public static void OnUnpackRequestComplete(BundleComp.UnpackRequest unpackRequest)
        {
            if (unpackRequest.status == BundleComp.UnpackResult.Succeeded)
            {
                var metaCachePath = GetCachePath("meta/unpacked/");
                foreach (var path in unpackRequest.outputFilenames)
                {
                    var filePath = metaCachePath + Path.GetFileNameWithoutExtension(path);
                    File.Create(filePath).Dispose();
                }
            }
            File.Delete(unpackRequest.inputPath);
        }

        public static void RequireInCache(AssetManifest.PackageEntry entry)
        {
            RequiredCacheKeys.Add(GetCacheKey(entry, false));
        }
        public static void RequireInCache(AssetManifest.BundleEntry entry)
        {
            RequiredCacheKeys.Add(GetCacheKey(entry, true));
            RequiredCacheKeys.Add(GetCacheKey(entry, false));
            RequiredCacheKeys.Add("meta/unpacked/" + entry.hash);
        }
        public static void CleanupCache()
        {
            var cachePath = GetCacheDir();
            var dirUri = new Uri(cachePath + "/");
            var files = Directory.GetFiles(cachePath, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var key = dirUri.MakeRelativeUri(new Uri(file)).ToString();
                if (RequiredCacheKeys.Contains(key)) continue;
                if (EnableLog)
                {
                    Debug.LogFormat("Deleting {0}:{1} from the cache.", key, file);
                }
                File.Delete(file);
            }
            var directoriesToCleanup = new[] {
                Application.persistentDataPath + "/assets",
                Application.persistentDataPath + "/meta",
                Application.persistentDataPath + "/packed",
                Application.persistentDataPath + "/content-cdn.example"
            };
            foreach (var dir in directoriesToCleanup)
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        private class RequestCache
        {
            public RequestCache(object owner)
            {
                this.owner = owner;
            }
            public object owner { get; private set; }

            public void AddRequest(IAssetRequest request)
            {
                request.Retain();
                requests.Add(request);
            }

            public void Cleanup()
            {
                foreach (var req in requests)
                {
                    req.Release();
                }
                requests.Clear();
            }

            private List<IAssetRequest> requests = new List<IAssetRequest>();
        }
    }
}
