/*
 * Exercises AssetCache through TextAsset loads of files written by the shared AssetSystemTest
 * base, stepping the engine with Frames so pending loads can finish. Every callback appends the
 * asset's text to _got. Resident probes residency by calling LoadAsset and checking whether _got
 * grew at once, so each probe is itself a load and a use of that name.
 */
using System.Collections.Generic;
using System.Linq;
using EVVONEX.Unity;
using UnityEngine;
using Xunit;

public class AssetCacheTests : AssetSystemTest
{
    // Tracking is the callers' extension point: only a subclass can turn it on.
    class TrackingCache : AssetCache
    {
        public TrackingCache() : base(true)
        {
        }
    }

    readonly List<string> _got = new List<string>();

    /// <summary>
    /// A null asset is recorded as a null entry.
    /// </summary>
    void Got(TextAsset asset) => _got.Add(asset?.text);

    // Whether name is resident: only then does LoadAsset call back at once.
    bool Resident(AssetCache cache, string name)
    {
        int count = _got.Count;
        cache.LoadAsset<TextAsset>(name, Got);
        // A name that is not resident still has a load started by this probe, and its callback may
        // arrive on a later frame.
        return _got.Count > count;
    }

    [Fact]
    public void LoadAssetCallsBackOnArrivalThenAtOnce()
    {
        var cache = new AssetCache();
        var name = Res("a", "A");
        cache.LoadAsset<TextAsset>(name, Got);
        Assert.Empty(_got);
        Frames();
        Assert.Equal(new[] { "A" }, _got);
        Assert.True(Resident(cache, name));
        Assert.Equal(new[] { "A", "A" }, _got);
    }

    [Fact]
    public void AddAssetOverPendingLoadCancelsIt()
    {
        var cache = new AssetCache();
        var name = Res("b", "from file");
        cache.LoadAsset<TextAsset>(name, Got);
        // AddAsset completes the waiting listener at once with the added asset, and the file load
        // of "from file" never replaces it, even after Frames.
        cache.AddAsset(name, new TextAsset("added"));
        Assert.Equal(new[] { "added" }, _got);
        Frames();
        Assert.True(Resident(cache, name));
        Assert.Equal(new[] { "added", "added" }, _got);
    }

    [Fact]
    public void FlushEvictsLeastRecentlyUsedFirst()
    {
        var cache = new AssetCache();
        var pending = Res("p", "P");
        cache.LoadAsset<TextAsset>(pending, Got);
        foreach (var name in new[] { "x", "y", "z" }) cache.AddAsset(name, new TextAsset(name));
        // The probe makes x the most recently used, so Flush(2) below keeps z and x and evicts y.
        // The pending load of P is dropped too, so after Frames it is not resident and P never
        // reaches _got.
        Assert.True(Resident(cache, "x"));
        Assert.True(cache.Flush(2));
        // Only two entries remain, so a second Flush(2) evicts nothing and returns false.
        Assert.False(cache.Flush(2));
        Frames();
        // Probes run in order: pending and y miss, then z and x hit, which appends z and x after
        // the earlier x.
        Assert.Equal(new[] { false, false, true, true }, new[] { pending, "y", "z", "x" }.Select(n => Resident(cache, n)).ToArray());
        Assert.Equal(new[] { "x", "z", "x" }, _got);
    }

    [Fact]
    public void CanceledListenersGetNoCallback()
    {
        var cache = new AssetCache();
        var name = Res("c", "C");
        object canceled = new object(), released = new object(), kept = new object();
        cache.LoadAsset<TextAsset>(name, canceled, a => _got.Add("canceled"));
        cache.LoadAsset<TextAsset>(name, released, a => _got.Add("released"));
        cache.LoadAsset<TextAsset>(name, kept, Got);
        // Both calls stop callbacks for their owner, so of the three listeners only kept's Got
        // runs.
        cache.CancelCallbacks(canceled);
        cache.ReleaseReferences(released);
        Frames();
        Assert.Equal(new[] { "C" }, _got);
    }

    [Fact]
    public void HeldAssetsStayThroughFlushUntilReleased()
    {
        var cache = new TrackingCache();
        object holder = new object(), other = new object();
        foreach (var name in new[] { "held", "other", "free" }) cache.AddAsset(name, new TextAsset(name));
        cache.LoadAsset<TextAsset>("held", holder, Got);
        cache.LoadAsset<TextAsset>("other", other, Got);
        // Flush drops only unreferenced entries: free goes, while held and other stay.
        cache.Flush();
        Assert.Equal(2, cache.Count);
        cache.ReleaseReferences(holder);
        cache.Flush();
        Assert.Equal(1, cache.Count);
        // With true it returns true here and empties the cache, including other's referenced
        // entry.
        Assert.True(cache.ForceReleaseAllReferences(true));
        Assert.Equal(0, cache.Count);
    }
}
