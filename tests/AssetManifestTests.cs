/*
 * Checks AssetManifest as read from JSON through Create: lookups of bundles, packages, download
 * entries and groups, a Save and reload round trip, lookups after the public lists are edited
 * before and after CalculateIndices, and the choice of download entries and the size totals.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using EVVONEX.Unity;
using Xunit;

public class AssetManifestTests
{
    /// <summary>
    /// fonts lists no assets and ui has no packed value; the tests show that a bundle without
    /// assets holds one asset with its own name and that packed is true when absent.
    /// </summary>
    const string Json = @"{
  ""version"": 2,
  ""bundles"": [
    { ""name"": ""ui"", ""hash"": ""h-ui"", ""size"": 100, ""assets"": [""button"", ""panel""], ""dependencies"": [""fonts""] },
    { ""name"": ""fonts"", ""hash"": ""h-fonts"", ""size"": 250, ""packed"": false }
  ],
  ""packages"": [ { ""name"": ""core"", ""hash"": ""h-core"", ""size"": 300, ""bundles"": [""ui"", ""fonts""] } ],
  ""groups"": { ""start"": { ""bundles"": [""ui""], ""packages"": [""core""] } }
}";

    static AssetManifest Load(string json)
    {
        return AssetManifest.Create(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(json))));
    }

    [Fact]
    public void LoadedManifestAnswersLookups()
    {
        var manifest = Load(Json);
        var ui = manifest.GetBundleByName("ui");
        var fonts = manifest.GetBundleByName("fonts");

        Assert.Equal("h-ui", ui.hash);
        Assert.Equal(100, ui.size);
        Assert.True(ui.packed);
        Assert.Equal(new[] { "fonts" }, ui.dependencies);
        Assert.False(fonts.packed);
        Assert.Equal(new[] { "fonts" }, fonts.assets);
        Assert.Same(ui, manifest.GetBundleContainingAsset("panel"));
        Assert.Null(manifest.GetBundleContainingAsset("missing"));
        // button, panel and the implicit fonts give 3.
        Assert.Equal(3, manifest.NumAssets);

        var core = manifest.GetPackageByName("core");
        Assert.Equal(new[] { ui, fonts }, core.bundles);
        Assert.Same(core, manifest.GetPackageContainingBundle(fonts));
        Assert.Same(core, manifest.GetDownloadEntryByHash("h-core"));

        var start = manifest.GetDownloadGroupByName("start");
        Assert.Equal(new[] { ui }, start.bundles);
        Assert.Equal(new[] { core }, start.packages);
        // The built-in All group uses the manifest's own bundle list, not a copy.
        Assert.Same(manifest.bundles, manifest.GetDownloadGroupByName("All").bundles);
    }

    [Fact]
    public void SaveThenLoadGivesTheSameEntries()
    {
        var manifest = Load(Json);
        var stream = new MemoryStream();
        using (var writer = new StreamWriter(stream)) manifest.Save(writer);
        var copy = Load(Encoding.UTF8.GetString(stream.ToArray()));

        foreach (var bundle in manifest.bundles)
        {
            var other = copy.GetBundleByName(bundle.name);
            Assert.Equal(new object[] { bundle.hash, bundle.size, bundle.packed }, new object[] { other.hash, other.size, other.packed });
            Assert.Equal(bundle.assets, other.assets);
            Assert.Equal(bundle.dependencies, other.dependencies);
        }
        Assert.Equal(manifest.bundles.Count, copy.bundles.Count);
        var core = copy.GetPackageByName("core");
        // size is a long, so the expected value is boxed as 300L for Equal to match.
        Assert.Equal(new object[] { "h-core", 300L, true }, new object[] { core.hash, core.size, core.packed });
        // After reload the package lists fonts before ui, unlike the source order ui, fonts, so
        // Save does not keep that order.
        Assert.Equal(new[] { "fonts", "ui" }, core.bundles.Select(b => b.name));
        Assert.Equal(new[] { "ui" }, copy.GetDownloadGroupByName("start").bundles.Select(b => b.name));
        Assert.Equal(new[] { "core" }, copy.GetDownloadGroupByName("start").packages.Select(p => p.name));
    }

    [Fact]
    public void EditedListsAreFoundByFallbackThenByIndex()
    {
        var manifest = Load(Json);
        var maps = new AssetManifest.BundleEntry { name = "maps", hash = "h-new", assets = { "map1" } };
        var extra = new AssetManifest.PackageEntry { name = "extra", hash = "h-new", bundles = { maps } };
        var solo = new AssetManifest.PackageEntry { name = "solo", hash = "h-solo" };
        manifest.bundles.Add(maps);
        manifest.packages.Add(extra);
        manifest.packages.Add(solo);
        // Without new indices, hash lookup falls back to a search that finds the bundle maps
        // before the package extra with the same hash, while name lookup still misses maps.
        Assert.Same(maps, manifest.GetDownloadEntryByHash("h-new"));
        Assert.Same(solo, manifest.GetDownloadEntryByHash("h-solo"));
        Assert.Null(manifest.GetBundleByName("maps"));

        manifest.bundles.Remove(manifest.GetBundleByName("ui"));
        manifest.CalculateIndices();
        // Once indexed, the package wins for the shared hash h-new.
        Assert.Same(extra, manifest.GetDownloadEntryByHash("h-new"));
        Assert.Same(maps, manifest.GetBundleByName("maps"));
        Assert.Same(maps, manifest.GetBundleContainingAsset("map1"));
        Assert.Null(manifest.GetBundleByName("ui"));
        Assert.Null(manifest.GetBundleContainingAsset("panel"));
    }

    [Fact]
    public void DownloadsSkipBundlesOfChosenPackagesAndSizesCountBundles()
    {
        var manifest = Load(Json);
        var extra = new AssetManifest.BundleEntry { name = "extra", size = 7 };
        manifest.bundles.Add(extra);
        AssetManifest.BundleEntry ui = manifest.GetBundleByName("ui"), fonts = manifest.GetBundleByName("fonts");
        var core = manifest.GetPackageByName("core");
        var all = manifest.GetDownloadGroupByName("All");
        // core covers ui and fonts, so those bundles are not listed on their own; only extra,
        // which is in no package, is added.
        Assert.Equal(new AssetManifest.DownloadEntry[] { core, extra }, all.FindDownloadEntries());
        // With core filtered out, its bundles are listed one by one.
        Assert.Equal(new AssetManifest.DownloadEntry[] { ui, fonts, extra }, all.FindDownloadEntries(e => e != core));
        Assert.Equal(new[] { core }, manifest.GetDownloadGroupByName("start").FindDownloadEntries());
        // Totals add bundle sizes only (100 + 250 + 7 = 357), not the package's 300.
        Assert.Equal(ui.size + fonts.size + extra.size, manifest.CalculateTotalSize());
        // extra, built in code, counts as not packed, and fonts is packed false, so only ui's 100
        // remains.
        Assert.Equal(ui.size, manifest.CalculateTotalSize(e => e.packed));

        // A path to a file that does not exist gives an empty manifest holding just the All group.
        var empty = AssetManifest.Create(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        Assert.Empty(empty.bundles);
        Assert.Equal(new[] { "All" }, empty.groups.Keys);
    }
}
