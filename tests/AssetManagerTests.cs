/*
 * Sets up a per-test folder under Application.dataPath/Resources, named by a GUID, and an active
 * AssetManagerBehaviour on a GameObject, so that AssetManager requests progress whenever Frames
 * runs the engine. Dispose resets AssetManager's static state and deletes the folder. The tests
 * check resource, file and HTTP requests, conversion of WWW results to the requested type,
 * WaitForAssets, PushCache and PopCache, cancellation, and the on-disk cache folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EVVONEX.Unity;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// AssetManager pumped by a GameObject with AssetManagerBehaviour; test files live in a folder under Data/Resources.
public abstract class AssetSystemTest : IDisposable
{
    /// <summary>
    /// Id keeps resource names and cache entries of one test apart from those of other tests; Dir
    /// is the folder's full path.
    /// </summary>
    protected readonly string Id = Guid.NewGuid().ToString("N"), Dir;
    readonly GameObject _go = new GameObject("AssetManager");

    protected AssetSystemTest()
    {
        Dir = Directory.CreateDirectory(Application.dataPath + "/Resources/" + Id).FullName;
        _go.SetActive(false);
        _go.AddComponent<AssetManagerBehaviour>();
        _go.SetActive(true);
    }

    // Writes <name>.txt and gives its resource name.
    protected string Res(string name, string text)
    {
        File.WriteAllText(Dir + "/" + name + ".txt", text);
        // Resource names are relative to Resources and have no extension, for example Res("hero",
        // ...) gives "<Id>/hero".
        return Id + "/" + name;
    }

    protected string Url(string name) => "file://" + Dir + "/" + name + ".txt";

    /// <summary>
    /// Each iteration runs one engine frame; most tests rely on the default three being enough for
    /// a request to finish.
    /// </summary>
    protected static void Frames(int n = 3)
    {
        while (n-- > 0) Engine.RunFrame();
    }

    /// <summary>
    /// The callback runs for failed requests too, adding a null asset.
    /// </summary>
    protected static IAssetRequest<T> Ask<T>(string name, List<T> got) where T : class
        => AssetManager.RequestAsset<T>(name, r => got.Add(r.asset));

    protected static T Fetch<T>(string name) where T : class
    {
        var got = new List<T>();
        Ask(name, got);
        Frames();
        // Single also asserts that the callback ran exactly once.
        return got.Single();
    }

    public void Dispose()
    {
        AssetManager.Cleanup();
        // The two frames let the cleanup pass run before the static settings are reset and the
        // cache is cleared.
        Frames(2);
        AssetManager.Manifest = null;
        AssetManager.AssetUrlBase = null;
        AssetManager.ReportUnloadUnusedResourcesTime = null;
        AssetManager.RequiredCacheKeys.Clear();
        AssetManager.ClearCache();
        Object.DestroyImmediate(_go);
        Directory.Delete(Dir, true);
        // A non-recursive delete throws IOException while the folder still holds anything, so
        // Resources is removed only when it is empty.
        try { Directory.Delete(Application.dataPath + "/Resources"); } catch (IOException) { }
    }
}

public class AssetManagerTests : AssetSystemTest
{
    [Fact]
    public void ResourceRequestsReachTheirCallbacks()
    {
        var got = new List<TextAsset>();
        var found = Ask(Res("hero", "hero text"), got);
        var missing = Ask(Id + "/none", got);
        Frames();
        Assert.Equal(AssetRequestStatus.Succeeded, found.status);
        Assert.Equal(AssetRequestStatus.Failed, missing.status);
        // A failed request still reaches its callback, with a null asset and a non-empty error.
        Assert.False(string.IsNullOrEmpty(missing.error));
        Assert.Equal(new[] { "hero text", null }, got.Select(a => a?.text));
    }

    [Fact]
    public void FileRequestsGiveTextAndBytes()
    {
        Res("t", "file text");
        Res("b", "bytes ü");
        // This request is made before Fetch runs frames, so it finishes during them; its error
        // must match what WWW reports for the same URL.
        var missing = AssetManager.RequestAsset<string>(Url("gone"));
        Assert.Equal("file text", Fetch<string>(Url("t")));
        // byte[] requests get the raw file bytes, so the ü arrives as its two UTF-8 bytes.
        Assert.Equal(File.ReadAllBytes(Dir + "/b.txt"), Fetch<byte[]>(Url("b")));
        Assert.Equal(AssetRequestStatus.Failed, missing.status);
        Assert.Equal(new WWW(Url("gone")).error, missing.error);
    }

    [Fact]
    public void RemoteRequestsAreLimitedThenServedFromTheCache()
    {
        // One request more than the limit, so one of them has to wait for a free slot.
        int n = AssetManager.MaxActiveWWWRequests + 1, hits = 0;
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        // Port 0 makes the OS pick a free port; the listener is stopped at once so HttpListener
        // can take that port.
        string root = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
        tcp.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(root);
        http.Start();
        var served = Task.Run(async () =>
        {
            for (int i = 0; i < n; i++)
            {
                var c = await http.GetContextAsync();
                Interlocked.Increment(ref hits);
                // The URL path, such as /f0.txt, is resolved inside Dir, where Res wrote the file.
                var bytes = File.ReadAllBytes(Dir + c.Request.Url.AbsolutePath);
                c.Response.ContentLength64 = bytes.Length;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
            http.Stop();
        });
        var got = new List<string>();
        var texts = Enumerable.Range(0, n).Select(i => "remote " + i).ToArray();
        var requests = texts.Select((t, i) =>
        {
            Res("f" + i, t);
            return Ask(root + "f" + i + ".txt", got);
        }).ToArray();

        Frames(1);
        // After one frame only MaxActiveWWWRequests requests have reached the server.
        Assert.Equal(AssetManager.MaxActiveWWWRequests, hits);
        Frames();
        Assert.Equal(texts, got);
        Assert.All(requests, r => Assert.True(r.isRemoteRequest));
        // The downloaded text is written to the disk cache under the URL's cache path.
        Assert.Equal(texts[0], File.ReadAllText(AssetManager.GetCachePath(root + "f0.txt")));
        Assert.True(SpinWait.SpinUntil(() => served.IsCompleted, 5000));

        var again = Ask(root + "f0.txt", got);
        Frames();
        Assert.Equal(AssetRequestStatus.Succeeded, again.status);
        // The server has stopped by now, so this answer has to come from the disk cache, not from
        // a remote request.
        Assert.False(again.isRemoteRequest);
        Assert.Equal(texts[0], got.Last());

        // Cleanup while remote requests are active gives their slots back.
        for (int i = 1; i < n; i++) Ask(root + "gone" + i, got);
        Frames(1);
        AssetManager.Cleanup();
        var after = Ask(root + "gone", got);
        Frames();
        // Reaching Failed rather than staying queued shows that Cleanup freed the slots.
        Assert.Equal(AssetRequestStatus.Failed, after.status);
    }

    [Fact]
    public void RequestsConvertWWWToTheAskedType()
    {
        foreach (var name in new[] { "tex", "clip", "chars" }) Res(name, name);
        Res("manifest", "{\"bundles\":[{\"name\":\"b\",\"hash\":\"h\"}],\"packages\":[],\"groups\":{}}");
        // In this setup a Texture2D's raw data is the file bytes unchanged.
        Assert.Equal(File.ReadAllBytes(Dir + "/tex.txt"), Fetch<Texture2D>(Url("tex")).GetRawTextureData());
        Assert.NotNull(Fetch<AudioClip>(Url("clip")));
        Assert.Equal("h", Fetch<AssetManifest>(Url("manifest")).GetBundleByName("b").hash);

        var unregistered = AssetManager.RequestAsset<char[]>(Url("chars"));
        Frames();
        Assert.Equal(AssetRequestStatus.Failed, unregistered.status);
        // With no conversion from WWW to char[] registered, the request fails and Convert gives
        // null.
        Assert.Null(AssetConverter.Convert<WWW, char[]>(new WWW(Url("chars"))));
        // After registration the same URL succeeds.
        AssetConverter.RegisterConversion<WWW, char[]>(w => w.text.ToCharArray());
        Assert.Equal("chars".ToCharArray(), Fetch<char[]>(Url("chars")));
    }

    [Fact]
    public void WaitForAssetsFollowsItsRequests()
    {
        var got = new List<TextAsset>();
        var calls = new List<MultiAssetRequest>();
        var first = Ask(Res("w1", "1"), got);
        Frames();
        var second = Ask(Res("w2", "2"), got);
        var all = AssetManager.WaitForAssets(new IAssetRequest[] { first, second }, true, calls.Add);
        // Waiting on a request raises its refCount; it is back at 0 once the wait has finished.
        Assert.Equal(1, second.refCount);
        Frames(1);
        Assert.Equal(1, all.numRequestsCompleted);
        // progress is completed over total: first was already done, so 1 of 2 gives 0.5.
        Assert.Equal(1f / all.numRequests, all.progress);
        Frames();
        Assert.Equal(AssetRequestStatus.Succeeded, all.status);
        Assert.Equal(2, all.numRequestsSucceeded);
        Assert.Equal(new[] { all }, calls);
        Assert.Equal(0, second.refCount);

        var some = AssetManager.WaitForAssets(new IAssetRequest[] { Ask(Res("w3", "3"), got), Ask(Id + "/none", got) }, false);
        Frames();
        Assert.Equal(AssetRequestStatus.Failed, some.status);
        // One of the two requests is for a missing resource: both complete, only one succeeds, and
        // the whole wait reports Failed.
        Assert.Equal(new[] { 2, 1 }, new[] { some.numRequestsCompleted, some.numRequestsSucceeded });
    }

    [Fact]
    public void HeldRequestsOutliveTheCleanupPass()
    {
        var got = new List<TextAsset>();
        string free = Res("free", "old"), held = Res("held", "old");
        Ask(free, got);
        // free was requested before PushCache and held after it.
        AssetManager.PushCache(this);
        Ask(held, got);
        Frames();
        Res("free", "new");
        Res("held", "new");
        Ask(held, got);
        Ask(free, got);
        Frames();
        AssetManager.PopCache(this);
        Frames(2);
        Ask(held, got);
        Frames();
        // Trace: the first two "old" are free and held. The third is held, kept by the pushed
        // cache. free reloads "new" because nothing kept it, and after PopCache and two frames
        // held reloads "new" as well.
        Assert.Equal(new[] { "old", "old", "old", "new", "new" }, got.Select(a => a.text));
    }

    [Fact]
    public void CanceledRequestsGetNoCallback()
    {
        var got = new List<TextAsset>();
        var name = Res("x", "x");
        var canceled = Ask(name, got);
        Ask(name, got);
        // Canceling one of two requests for the same name leaves the other's callback, so got gets
        // one entry.
        AssetManager.CancelAssetRequest(canceled);
        Frames();
        Assert.Equal(AssetRequestStatus.Canceled, canceled.status);
        Assert.Single(got);

        Ask(name, got);
        // Gives the shared request under the pending Ask; Cleanup cancels it, so that Ask never
        // calls back.
        var baseRequest = AssetManager.FindOrCreateBaseAssetRequest<TextAsset>(name);
        AssetManager.Cleanup();
        Frames();
        Assert.Equal(AssetRequestStatus.Canceled, baseRequest.status);
        Assert.Single(got);

        var times = new List<long>();
        // The reporter receives one timing per RunUnloadUnusedResources pass.
        AssetManager.ReportUnloadUnusedResourcesTime = times.Add;
        AssetManager.RunUnloadUnusedResources();
        Frames();
        Assert.Single(times);
    }

    [Fact]
    public void CacheFolderKeepsRequiredKeys()
    {
        string[] keep = { "assets/hb", "packed/hb", "meta/unpacked/hb", "packed/hp" }, drop = { "assets/old", "other/x" };
        foreach (var key in keep.Concat(drop))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AssetManager.GetCachePath(key)));
            File.WriteAllText(AssetManager.GetCachePath(key), key);
        }
        // The size argument must equal the file length; -1 accepts any non-empty file, while an
        // empty or missing file counts as not cached.
        Assert.True(AssetManager.IsCached("other/x", "other/x".Length));
        Assert.False(AssetManager.IsCached("other/x", "other/x".Length + 1));
        Assert.True(AssetManager.IsCached("other/x", -1));
        File.WriteAllText(AssetManager.GetCachePath("other/x"), "");
        Assert.False(AssetManager.IsCached("other/x", -1));
        Assert.False(AssetManager.IsCached("none", -1));

        // The bundle hash keeps its assets, packed and meta/unpacked keys; the package hash keeps
        // only its packed key, and CleanupCache deletes every other file.
        AssetManager.RequireInCache(new AssetManifest.BundleEntry { hash = "hb" });
        AssetManager.RequireInCache(new AssetManifest.PackageEntry { hash = "hp" });
        AssetManager.CleanupCache();
        Assert.All(keep, k => Assert.True(AssetManager.IsCached(k, k.Length)));
        Assert.All(drop, k => Assert.False(File.Exists(AssetManager.GetCachePath(k))));

        AssetManager.ClearCache();
        Assert.False(AssetManager.IsCached(keep[0], -1));
        // ClearCache deletes the cached files but leaves these cache folders in place.
        Assert.All(new[] { AssetManager.UnpackedContentCachePath, AssetManager.PackedContentCachePath, AssetManager.GetCachePath("meta/unpacked") },
            d => Assert.True(Directory.Exists(d)));
    }
}
