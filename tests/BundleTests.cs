/*
 * Builds a manifest of packed bundles whose zip archives lie in a temporary folder, served as file
 * URLs named by hash, and points AssetManager at it. Requesting an asset then downloads the
 * archive, unpacks it into the cache, loads the bundle and reads the asset from it. Other tests
 * drive ContentDownloader and BundleComp directly, check the failure messages, and load from
 * streaming assets. RunUntil steps engine frames with short sleeps until such work finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using EVVONEX.Unity;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Status = ContentDownloadRequestStatus;

public class BundleTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "bundles-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The tag is added to every hash so that cache files written by one test are never taken for
    /// another test's.
    /// </summary>
    readonly string _tag = Guid.NewGuid().ToString("N");
    readonly AssetManifest _manifest = new AssetManifest();
    readonly GameObject _go = new GameObject("BundleTests");
    string _builtIn;

    public BundleTests()
    {
        Directory.CreateDirectory(_dir);
        _go.AddComponent<AssetManagerBehaviour>();
        AssetManager.Manifest = _manifest;
        AssetManager.AssetUrlBase = "file://" + _dir;
    }

    public void Dispose()
    {
        AssetManager.Cleanup();
        Engine.RunFrame();
        Engine.RunFrame();
        AssetManager.Manifest = null;
        AssetManager.AssetUrlBase = null;
        AssetManager.RequiredCacheKeys.Clear();
        AssetManager.ClearCache();
        Directory.Delete(_dir, true);
        if (_builtIn != null) File.Delete(_builtIn);
        Object.DestroyImmediate(_go);
    }

    static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// The archive has to be disposed before ToArray so that its central directory is written;
    /// leaveOpen keeps the stream for that read.
    /// </summary>
    static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        var m = new MemoryStream();
        using (var zip = new ZipArchive(m, ZipArchiveMode.Create, true))
            foreach (var e in entries)
                using (var s = zip.CreateEntry(e.name).Open()) s.Write(e.data, 0, e.data.Length);
        return m.ToArray();
    }

    /// <summary>
    /// A bundle here is a zip with one entry, such as hero.txt holding "hero text".
    /// </summary>
    static byte[] BundleFile(string asset) => Zip((asset + ".txt", Text(asset + " text")));

    string Hash(string name) => name + "-" + _tag;

    string Served(string name) => Path.Combine(_dir, Hash(name));

    /// <summary>
    /// The served archive is a second zip around the bundle, with its one entry named by the
    /// bundle's hash.
    /// </summary>
    byte[] Archive(string name, byte[] bundleFile) => Zip((Hash(name), bundleFile));

    // A packed bundle listing one asset, its archive served from _dir under its hash.
    AssetManifest.BundleEntry Add(string name, string asset, byte[] archive = null)
    {
        archive = archive ?? Archive(name, BundleFile(asset));
        var b = new AssetManifest.BundleEntry { name = name, hash = Hash(name), size = archive.Length, packed = true };
        b.assets.Add(asset);
        _manifest.bundles.Add(b);
        // Indices are rebuilt after each add, because name and asset lookups only find indexed
        // entries.
        _manifest.CalculateIndices();
        File.WriteAllBytes(Served(name), archive);
        return b;
    }

    static void RunUntil(Func<bool> done)
    {
        // Caps the wait at 500 frames with 2 ms sleeps; the final assert fails the test if the
        // work never finished.
        for (int i = 0; i < 500 && !done(); ++i)
        {
            Engine.RunFrame();
            Thread.Sleep(2);
        }
        Assert.True(done());
    }

    // The asset's text, or "<status>:<error>" when the request did not succeed.
    static string Get(string asset)
    {
        string result = null;
        // Failures read as status and error, such as "Failed:" with an empty error, or
        // "Failed:AssetBundleItemNotFound".
        AssetManager.RequestAsset<TextAsset>(asset, r => result = r.status == AssetRequestStatus.Succeeded ? r.asset.text : r.status + ":" + r.error);
        RunUntil(() => result != null);
        return result;
    }

    static IAssetRequest<AssetBundle> Load(string name)
    {
        var req = AssetManager.LoadAssetBundle(name);
        // Relies on the finished statuses being ordered after Active in the enum.
        RunUntil(() => req.status > AssetRequestStatus.Active);
        return req;
    }

    [Fact]
    public void BundledAssetIsDownloadedUnpackedAndLoaded()
    {
        var b = Add("heroes", "hero");
        Assert.Equal("hero text", Get("hero"));
        // Unpacking leaves a meta/unpacked marker for the hash and the path given with true, while
        // the packed archive is gone from the cache.
        Assert.True(File.Exists(AssetManager.GetCachePath("meta/unpacked/" + b.hash)));
        Assert.True(File.Exists(AssetManager.GetCachePath(b, true)));
        Assert.False(File.Exists(AssetManager.GetCachePath(b)));

        var bundle = Load("heroes").asset;
        Assert.Equal("hero text", ((TextAsset)bundle.LoadAsset("hero", typeof(TextAsset))).text);
    }

    [Fact]
    public void EveryBundleCallerIsToldAndCleanupFreesTheLoadingSize()
    {
        Add("shared", "s");
        var told = new List<string>();
        AssetManager.LoadAssetBundle("shared", r => told.Add("first " + r.status));
        AssetManager.LoadAssetBundle("shared", r => told.Add("second " + r.status));
        Load("shared");
        AssetManager.LoadAssetBundle("shared", r => told.Add("later " + r.status));
        RunUntil(() => told.Count == 3);
        // Both callers registered before the load and the one registered after it all report
        // Succeeded.
        Assert.Equal(new[] { "first Succeeded", "second Succeeded", "later Succeeded" }, told);

        Add("midway", "m");
        AssetManager.LoadAssetBundle("midway");
        Engine.RunFrame();
        // Cleanup during a load must reset the size counted as loading back to 0.
        AssetManager.Cleanup();
        Assert.Equal(0, AssetManager.BundleLoadingSize);
    }

    [Fact]
    public void CachedBundlesLoadWithoutDownloading()
    {
        Add("unpacked", "u");
        Assert.Equal("u text", Get("u"));
        File.Delete(Served("unpacked"));
        AssetManager.Cleanup();
        // The served file is gone, so this second load can only use the unpacked copy in the
        // cache.
        Assert.Equal("u text", Get("u"));

        var packed = Add("packed", "p");
        // With the archive placed at its packed cache path, the request unpacks it without
        // downloading and then deletes the packed file.
        File.Move(Served("packed"), AssetManager.GetCachePath(packed));
        Assert.Equal("p text", Get("p"));
        Assert.True(AssetManager.IsUnpacked(packed));
        Assert.False(File.Exists(AssetManager.GetCachePath(packed)));
    }

    [Fact]
    public void PackageArchiveUnpacksEachBundle()
    {
        var a = Add("pa", "a");
        var b = Add("pb", "b");
        // The bundles' own archives are deleted so both assets can only come from the package.
        File.Delete(Served("pa"));
        File.Delete(Served("pb"));
        var archive = Zip((a.hash, BundleFile("a")), (b.hash, BundleFile("b")));
        var p = new AssetManifest.PackageEntry { name = "pkg", hash = Hash("pkg"), size = archive.Length, packed = true };
        File.WriteAllBytes(Served("pkg"), archive);

        var download = ContentDownloader.QueueDownload(AssetManager.AssetUrlForHash(p.hash), AssetManager.GetCachePath(p), p.size);
        RunUntil(() => download.status == Status.Succeeded);
        var unpack = BundleComp.UnpackArchiveAsync(download.path, AssetManager.UnpackedContentCachePath);
        RunUntil(() => unpack.status != BundleComp.UnpackResult.Pending);
        // Completing the unpack marks each bundle in the package as unpacked and deletes the
        // downloaded package archive.
        AssetManager.OnUnpackRequestComplete(unpack);

        Assert.True(AssetManager.IsUnpacked(a));
        Assert.True(AssetManager.IsUnpacked(b));
        Assert.False(File.Exists(download.path));
        Assert.Equal("a text", Get("a"));
        Assert.Equal("b text", Get("b"));
    }

    [Fact]
    public void DownloaderRetriesChecksTheSizeAndWrites()
    {
        var bytes = Text("payload");
        File.WriteAllBytes(Path.Combine(_dir, "src"), bytes);
        // goodPath lies in a folder that does not exist yet, so the write has to create it.
        string url = "file://" + _dir + "/src", wrongPath = Path.Combine(_dir, "wrong"), goodPath = Path.Combine(_dir, "out", "good");
        var missing = ContentDownloader.QueueDownload(url + "-missing", Path.Combine(_dir, "missing"), -1);
        // The expected size is one byte too many, so the size check fails this download.
        var wrong = ContentDownloader.QueueDownload(url, wrongPath, bytes.Length + 1);
        var good = ContentDownloader.QueueDownload(url, goodPath, bytes.Length);
        var seen = new HashSet<string>();
        // seen records each status observed between frames, including short-lived ones such as
        // Retry.
        RunUntil(() =>
        {
            seen.Add("missing " + missing.status);
            seen.Add("good " + good.status);
            return missing.status == Status.Failed && wrong.status > Status.DownloadSucceeded;
        });

        Assert.Contains("missing Retry", seen);
        Assert.Contains("missing DownloadFailed", seen);
        // The first try plus MaxRetries retries.
        Assert.Equal(ContentDownloader.MaxRetries + 1, missing.tryCount);
        Assert.Equal(Status.Failed, wrong.status);
        // A download failing the size check writes no file.
        Assert.False(File.Exists(wrongPath));
        Assert.Contains("good DownloadSucceeded", seen);
        Assert.Equal(Status.Succeeded, good.status);
        Assert.Equal(bytes, File.ReadAllBytes(goodPath));
    }

    [Fact]
    public void BrokenArchivesBundlesAndItemsFail()
    {
        Add("gone", "lost");
        File.Delete(Served("gone"));
        // notzip's archive is not a zip, badbundle's outer zip wraps something that is not a
        // bundle, and good's bundle holds other.txt instead of the listed ghost.
        Add("notzip", "n1", Text("not a zip"));
        Add("badbundle", "n2", Archive("badbundle", Text("not a bundle")));
        Add("good", "ghost", Archive("good", BundleFile("other")));

        // An asset request for a bundle whose archive is gone fails with an empty error, unlike
        // the bundle load below.
        Assert.Equal("Failed:", Get("lost"));
        Assert.Equal("Failed:AssetBundleItemNotFound", Get("ghost"));
        var url = AssetManager.AssetUrlForHash(Hash("gone"));
        // Each broken case fails at its own stage: download, unpack or load.
        foreach (var c in new[] { ("gone", "Unable to download gone:" + url), ("notzip", "Unable to unpack notzip:"), ("badbundle", "Unable to load badbundle:") })
        {
            var r = Load(c.Item1);
            Assert.Equal(AssetRequestStatus.Failed, r.status);
            Assert.StartsWith(c.Item2, r.error);
        }
    }

    [Fact]
    public void BuiltInAssetsComeFromStreamingAssets()
    {
        Add("builtin", "inside");
        Directory.CreateDirectory(Application.streamingAssetsPath);
        _builtIn = Application.streamingAssetsPath + "/" + Hash("builtin");
        File.Move(Served("builtin"), _builtIn);
        // The archive now lies in streaming assets under its hash, and after this call
        // AssetUrlForHash points there instead of at AssetUrlBase.
        AssetManager.InitializeBuiltInAssets();

        Assert.Equal("file://" + _builtIn, AssetManager.AssetUrlForHash(Hash("builtin")));
        Assert.Equal("inside text", Get("inside"));
    }
}
