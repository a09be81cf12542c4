/*
 * Describes the downloadable content as a manifest of bundles and packages, read from and written
 * to JSON through MiniJSON, and provides request objects that track loading that content.
 * AssetManifest keeps the lists, named groups and three lookup dictionaries, which Load fills and
 * CalculateIndices rebuilds. AssetRequest<T> supplies reference counting, timing, logging and a
 * one-shot callback, and subclasses drive the actual work from Start and Update.
 * AssetBundleFileRequest takes one bundle from the chain download, unpack, load from file,
 * starting at whichever stage AssetManager reports is still needed. MultiAssetRequest only watches
 * other requests and finishes once all of them have finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

using EVVONEX;
using EVVONEX.Unity;
using Debug = UnityEngine.Debug;

namespace EVVONEX.Unity {

/// <summary>
/// The bundles and packages lists are the data of record, and the private dictionaries are indices
/// over them; code that edits the lists directly must call CalculateIndices before the indexed
/// lookups reflect the change.
/// </summary>
public class AssetManifest
{
	/// <summary>
	/// A single downloadable file, keyed by hash. Load defaults packed to true when it is absent,
	/// which is why Save writes it only when false.
	/// </summary>
	public class DownloadEntry {
		public string name;
		public string hash;
		public long size;
		public bool packed;
	}
	
	/// <summary>
	/// Holds references to BundleEntry objects, not names; Load resolves the names through
	/// GetBundleByName, so an unknown name becomes a null element.
	/// </summary>
	public class PackageEntry :DownloadEntry {
		public List<BundleEntry> bundles = new List<BundleEntry>();
	}
	
	/// <summary>
	/// When the JSON has no "assets" key, Load sets assets to just the bundle's own name; Save
	/// omits the key in exactly that case, so the form survives a round trip.
	/// </summary>
	public class BundleEntry :DownloadEntry {
		public List<string> assets = new List<string>();
		public List<string> dependencies = new List<string>();
	}
	
	/// <summary>
	/// Lookups here are linear scans over the group's own lists, unlike the indexed lookups on the
	/// manifest itself.
	/// </summary>
	public class AssetGroup {
		public string name;
		public List<PackageEntry> packages = new List<PackageEntry>();
		public List<BundleEntry> bundles = new List<BundleEntry>();
		
		public BundleEntry GetBundleByName(string bundleName) {
			return bundles.Find(delegate(BundleEntry bundle) { return bundle.name == bundleName; });
		}
		
		public BundleEntry GetBundleContainingAsset(string assetName) {
			return bundles.Find(bundle => bundle.assets.Contains(assetName));
		}

		public PackageEntry GetPackageByName(string packageName) {
			return packages.Find(delegate(PackageEntry package) { return package.name == packageName; });
		}
		
		public PackageEntry GetPackageContainingBundle(BundleEntry bundle) {
			return packages.Find(package => package.bundles.Contains(bundle));
		}
		
		/// <summary>
		/// Returns the matching packages first, then the matching bundles that no selected package
		/// already contains, so nothing is fetched twice. Example: package P holds bundles A and B,
		/// and bundle C is loose; a null predicate gives [P, C].
		/// </summary>
		public List<DownloadEntry> FindDownloadEntries(System.Predicate<DownloadEntry> predicate = null) {
			List<PackageEntry> downloadPackages = packages.FindAll(package => predicate == null || predicate(package));
			
			List<BundleEntry> downloadBundles = bundles.FindAll(bundle =>
				(predicate == null || predicate(bundle))
					&& !downloadPackages.Exists(package => package.bundles.Contains(bundle)));
			
			List<DownloadEntry> downloads = new List<DownloadEntry>();
			downloads.AddRange(downloadPackages.ConvertAll(package => (DownloadEntry) package));
			downloads.AddRange(downloadBundles.ConvertAll(bundle => (DownloadEntry) bundle));
			
			return downloads;
		}
	}
	
	/// <summary>
	/// Written as "version" by Save; Load does not read it.
	/// </summary>
	public const int Version = 2;
	
	public List<PackageEntry> packages = new List<PackageEntry>();
	public List<BundleEntry> bundles = new List<BundleEntry>();
	/// <summary>
	/// The "All" group created in the constructor shares the same list instances as packages and
	/// bundles, so it always mirrors them as long as those lists are cleared in place rather than
	/// replaced.
	/// </summary>
	public Dictionary<string, AssetGroup> groups = new Dictionary<string, AssetGroup>();
	
	/// <summary>
	/// Maps a hash to a bundle or a package; packages are indexed after bundles, so on a shared
	/// hash the package wins.
	/// </summary>
	Dictionary<string, DownloadEntry> _downloadsByHash = new Dictionary<string, DownloadEntry>();
	/// <summary>
	/// If two bundles list the same asset, the bundle indexed last wins.
	/// </summary>
	Dictionary<string, BundleEntry> _assetNameToBundle = new Dictionary<string, BundleEntry>();
	Dictionary<string, BundleEntry> _bundlesByName = new Dictionary<string, BundleEntry>();
	
	public AssetManifest() {
		// Add "All" group
		groups["All"] = new AssetGroup {
			name = "All",
			bundles = bundles,
			packages = packages
		};
	}

	/// <summary>
	/// A missing file yields an empty manifest holding only the "All" group; the reader is disposed
	/// once Load returns.
	/// </summary>
	public static AssetManifest Create(string path) {
		if (File.Exists(path)) {
			using (StreamReader reader = new StreamReader(path)) {
				return Create(reader);
			}
		}
		return new AssetManifest();
	}
	
	public static AssetManifest Create(StreamReader reader) {
		AssetManifest manifest = new AssetManifest();
		manifest.Load(reader);
		return manifest;
	}

	/// <summary>
	/// Counts every entry of every bundle's asset list, so an asset listed by two bundles is
	/// counted twice.
	/// </summary>
	public int NumAssets {
		get {
			int numAssets = 0;
			for (int i = 0; i < bundles.Count; i++) {
				numAssets += bundles[i].assets.Count;
			}
			return numAssets;
		}
	}
	
	/// <summary>
	/// Reads the index, so it sees only bundles present at the last Load or CalculateIndices.
	/// </summary>
	public BundleEntry GetBundleByName(string bundleName) {
		BundleEntry bundle;
		return _bundlesByName.TryGetValue(bundleName, out bundle) ? bundle : null;
	}
	
	public BundleEntry GetBundleContainingAsset(string assetName) {
		BundleEntry bundle;
		return _assetNameToBundle.TryGetValue(assetName, out bundle) ? bundle : null;
	}
	
	public PackageEntry GetPackageByName(string packageName) {
		return packages.Find(package => package.name == packageName);
	}
	
	public PackageEntry GetPackageContainingBundle(BundleEntry bundle) {
		return packages.Find(package => package.bundles.Contains(bundle));
	}
	
	public AssetGroup GetDownloadGroupByName(string name) {
		AssetGroup group = null;
		return groups.TryGetValue(name, out group) ? group : null;
	}
	
	/// <summary>
	/// Tries the index first, then falls back to a linear scan of bundles and then packages, so
	/// entries added after indexing are still found; on that fallback path a bundle is preferred
	/// over a package with the same hash.
	/// </summary>
	public DownloadEntry GetDownloadEntryByHash(string hash) {
		DownloadEntry entry = null;
		if (_downloadsByHash.TryGetValue(hash, out entry)) {
			return entry;
		}

		entry = bundles.Find(bundle => bundle.hash == hash);
		if (entry == null) {
			entry = packages.Find(package => package.hash == hash);
		}
		return entry;
	}
	
	/// <summary>
	/// Sums bundle sizes only, never package sizes; with no bundles or no matches the result is 0.
	/// </summary>
	public long CalculateTotalSize(System.Func<DownloadEntry, bool> predicate = null) {
		long size = 0;
		foreach (BundleEntry bundle in bundles) {
			if (predicate == null || predicate(bundle)) {
				size += bundle.size;
			}
		}
		return size;
	}
	
	/// <summary>
	/// Rebuilds all three indices from scratch; entries with a null or empty hash or name are left
	/// out of those maps, but asset names are indexed unchecked.
	/// </summary>
	public void CalculateIndices() {
		_downloadsByHash.Clear();
		_assetNameToBundle.Clear();
		_bundlesByName.Clear();
		
		foreach (BundleEntry bundle in bundles) {
			if (!string.IsNullOrEmpty(bundle.hash)) {
				_downloadsByHash[bundle.hash] = bundle;
			}
			
			if (!string.IsNullOrEmpty(bundle.name)) {
				_bundlesByName[bundle.name] = bundle;
			}
			
			foreach (string assetName in bundle.assets) {
				_assetNameToBundle[assetName] = bundle;
			}
		}
	
		foreach (PackageEntry package in packages) {
			if (!string.IsNullOrEmpty(package.hash)) {
				_downloadsByHash[package.hash] = package;
			}
		}
	}
	
	/// <summary>
	/// Sorts the in-memory bundle list and each bundle's asset list in place, using invariant
	/// case-insensitive order, so saving also reorders the manifest.
	/// </summary>
	public void Save(StreamWriter writer) {
		// Sort bundles by name
		bundles.Sort(delegate(BundleEntry a, BundleEntry b) { return CaseInsensitiveComparer.DefaultInvariant.Compare(a.name, b.name); });
		
		// Serialize bundle groups
		List<object> bundlesList = new List<object>();
		
		// Bundles with no assets and packages with no bundles are left out of the output but stay
		// in memory.
		foreach (BundleEntry bundle in bundles) {
			// Skip mystery meat bundles
			if (bundle.assets.Count == 0) {
				continue;
			}
			
			// Write the bundle's assets sorted by name
			bundle.assets.Sort(CaseInsensitiveComparer.DefaultInvariant.Compare);
			
			Dictionary<string, object> bundleDict = new Dictionary<string, object> {
				{"name", bundle.name},
				{"hash", bundle.hash},
				{"size", bundle.size},
			};
			
			if (!bundle.packed) {
				bundleDict.Add("packed", bundle.packed);
			}
			
			// Indexing assets[0] cannot fail here because empty bundles were skipped above.
			// Example: bundle "ui" with assets ["ui"] writes no "assets" key, while ["icons",
			// "ui"] writes both names.
			if (bundle.assets.Count > 1 || bundle.assets[0] != bundle.name) {
				bundleDict.Add("assets", bundle.assets);
			}
			
			if (bundle.dependencies.Count > 0) {
				bundleDict.Add("dependencies", bundle.dependencies);
			}

			bundlesList.Add(bundleDict);
		}
		
		// Serialize package groups
		List<object> packagesList = new List<object>();
		
		foreach (PackageEntry package in packages) {
			// Skip mystery meat packages
			if (package.bundles.Count == 0) {
				continue;
			}
			
			// Write the package's bundles sorted by name
			List<string> bundleNames = package.bundles.ConvertAll(delegate(BundleEntry bundle) { return bundle.name; });
			// Sorts a copy of the names, leaving the package's own bundle order untouched.
			bundleNames.Sort(CaseInsensitiveComparer.DefaultInvariant.Compare);
			
			Dictionary<string, object> packageDict = new Dictionary<string, object> {
				{"name", package.name},
				{"hash", package.hash},
				{"size", package.size},
				{"bundles", bundleNames}
			};
			
			if (!package.packed) {
				packageDict.Add("packed", package.packed);
			}
			
			packagesList.Add(packageDict);
		}
		
		// Serialize groups
		Dictionary<string, object> groupsDict = new Dictionary<string, object>();
		
		foreach (AssetGroup group in groups.Values) {
			// "All" is skipped because the constructor recreates it from the bundle and package
			// lists on every load.
			if (group.name == "All") {
				continue;
			}
			
			Dictionary<string, object> groupDict = new Dictionary<string, object>();
			groupDict["name"] = group.name;
			groupDict["bundles"] = group.bundles.ConvertAll(delegate(BundleEntry bundle) { return bundle.name; });
			// Package names that are null or empty are dropped; bundle names are written as they
			// are.
			groupDict["packages"] = group.packages.ConvertAll(delegate(PackageEntry package) { return package.name; }).FindAll(delegate(string name) { return !string.IsNullOrEmpty(name); });

			groupsDict[group.name] = groupDict;
		}
		
		Dictionary<string, object> manifestDict = new Dictionary<string, object> {
			{"version", Version},
			{"bundles", bundlesList},
			{"packages", packagesList},
			{"groups", groupsDict}
		};

		writer.Write(MiniJSON.Json.Serialize(manifestDict, true));
	}
	
	/// <summary>
	/// Bundles are loaded before packages, and packages before groups, because each later section
	/// resolves names through the entries already loaded. Groups from an earlier load are not
	/// cleared: a group with the same name is replaced and any other stays.
	/// </summary>
	public void Load(StreamReader reader) {	
		// Clears in place rather than assigning new lists so the "All" group keeps pointing at
		// these same lists.
		packages.Clear();
		bundles.Clear();
		_downloadsByHash.Clear();
		_assetNameToBundle.Clear();
		_bundlesByName.Clear();

		object manifestJSON = MiniJSON.Json.Deserialize(reader.ReadToEnd());			
		
		// Load bundles
		object[] bundlesJSON = MiniJSON.Json.GetValueAsArray<object>(manifestJSON, "bundles");
	
		foreach (object bundleJSON in bundlesJSON) {
			string bundleName = MiniJSON.Json.GetValue<string>(bundleJSON, "name");

			BundleEntry bundle = new BundleEntry {
				name = bundleName,
				hash = MiniJSON.Json.GetValue<string>(bundleJSON, "hash"),
				size = MiniJSON.Json.GetValue<long>(bundleJSON, "size"),				
				packed = MiniJSON.Json.GetValue<bool>(bundleJSON, "packed", true),			
				assets = MiniJSON.Json.GetValueAsList<string>(bundleJSON, "assets") ?? new List<string> { bundleName },
				dependencies = MiniJSON.Json.GetValueAsList<string>(bundleJSON, "dependencies") ?? new List<string>()
			};
			
			bundles.Add(bundle);
			
			// Fills the indices while loading, following the same rules as CalculateIndices, so no
			// separate call is needed after Load.
			if (!string.IsNullOrEmpty(bundle.hash)) {
				_downloadsByHash[bundle.hash] = bundle;	
			}	
			
			if (!string.IsNullOrEmpty(bundle.name)) {
				_bundlesByName[bundle.name] = bundle;
			}
			
			foreach (string assetName in bundle.assets) {
				_assetNameToBundle[assetName] = bundle;
			}
		}

		// Load packages
		object[] packagesJSON = MiniJSON.Json.GetValueAsArray<object>(manifestJSON, "packages");

		foreach (object packageJSON in packagesJSON) {
			PackageEntry package = new PackageEntry {
				name = MiniJSON.Json.GetValue<string>(packageJSON, "name"),
				hash = MiniJSON.Json.GetValue<string>(packageJSON, "hash"),
				size = MiniJSON.Json.GetValue<long>(packageJSON, "size"),
				packed = MiniJSON.Json.GetValue<bool>(packageJSON, "packed", true),
				bundles = MiniJSON.Json.GetValueAsList<string>(packageJSON, "bundles").ConvertAll(delegate(string bundleName) { return GetBundleByName(bundleName); })
			};
			
			packages.Add(package);

			if (!string.IsNullOrEmpty(package.hash)) {
				_downloadsByHash[package.hash] = package;	
			}
		}

		// Load groups
		Dictionary<string, object> groupsJSON = MiniJSON.Json.GetValueAsDictionary<object>(manifestJSON, "groups");
		foreach (KeyValuePair<string, object> kvp in groupsJSON) {
			object groupJSON = kvp.Value;
			
			AssetGroup group = new AssetGroup();

			group.name = kvp.Key;
			// Unknown bundle names resolve to null elements, just as they do for packages.
			group.bundles = MiniJSON.Json.GetValueAsList<string>(groupJSON, "bundles").ConvertAll(delegate(string bundleName) { return GetBundleByName(bundleName); });				
			// Resolves through a linear scan of the packages already loaded above.
			group.packages = MiniJSON.Json.GetValueAsList<string>(groupJSON, "packages").ConvertAll(delegate(string packageName) { return GetPackageByName(packageName); });
			
			groups[group.name] = group;
		}
	}
}


/// <summary>
/// Completes once every child has finished and succeeds only if every child succeeded. If
/// retainRequests is set, the constructor retains each child and Cleanup releases it, keeping the
/// count balanced.
/// </summary>
public class MultiAssetRequest :IAssetRequest
{
	public IAssetRequest[] requests;
	bool _retainRequests;
	/// <summary>
	/// The timer starts at construction, so lifetimeMilliseconds includes any wait before Start,
	/// while loadMilliseconds is measured from Start.
	/// </summary>
	Stopwatch _timer = Stopwatch.StartNew();
	long _startLoadMilliseconds;

	public MultiAssetRequest(IAssetRequest[] requests, bool retainRequests, System.Action<MultiAssetRequest> callback) {
		this.requests = requests;
		this.callback = callback;
		this.status = AssetRequestStatus.Created;
		
		_retainRequests = retainRequests;
		if (_retainRequests) {
			foreach (IAssetRequest request in requests) {
				request.Retain();
			}
		}
	}
	
	public string error {
		get;
		protected set;
	}
	
	public AssetRequestStatus status {
		get;
		protected set;
	}

	public System.Action<MultiAssetRequest> callback {
		get;
		set;
	}

	public string assetName {
		get { return "multiple"; }
	}
	
	public int numRequests {
		get { return requests.Length; }
	}
	
	public int numRequestsSucceeded {
		get;
		protected set;
	}
	
	public int numRequestsCompleted {
		get;
		protected set;
	}
	
	public long loadMilliseconds {
		get;
		protected set;
	}
	
	public long lifetimeMilliseconds {
		get { return _timer.ElapsedMilliseconds; }
	}
	
	/// <summary>
	/// Example: 3 of 4 children finished gives 0.75; with no children it reports 0 rather than
	/// dividing by zero.
	/// </summary>
	public float progress {
		get { return numRequests == 0 ? 0f : ((float) numRequestsCompleted) / numRequests; }
	}
	
	public int refCount {
		get;
		protected set;
	}
	
	public int numBytesLoaded {
		get {
			int numBytesLoaded = 0;
			for (int i = 0; i < requests.Length; i++) {
				numBytesLoaded += requests[i].numBytesLoaded;
			}
			return numBytesLoaded;
		}
	}
	
	public bool isRemoteRequest {
		get { return false; }
	}

	public void Retain() {
		refCount++;
	}

	/// <summary>
	/// Reaching zero or below asks the manager for a cleanup pass; the count is not clamped, so
	/// extra releases drive it negative.
	/// </summary>
	public void Release() {
		refCount--;	
		if (refCount <= 0) {
			AssetManager.RunCleanupPass();
		}
	}
	
	/// <summary>
	/// Treats any status at or beyond Active as already started, so repeated calls do not reset the
	/// start time.
	/// </summary>
	public void Start() {
		if (status >= AssetRequestStatus.Active) {
			return;
		}

		_startLoadMilliseconds = lifetimeMilliseconds;
		status = AssetRequestStatus.Active;
	}
	
	/// <summary>
	/// Recounts from scratch on each call; null entries count as neither completed nor succeeded,
	/// and any status beyond Active counts as finished.
	/// </summary>
	public void Update() {
		numRequestsCompleted = 0;
		numRequestsSucceeded = 0;

		foreach (IAssetRequest request in requests) {
			if (request == null) {
				continue;
			}

			if (request.status == AssetRequestStatus.Succeeded) {
				numRequestsSucceeded++;
			}

			if (request.status > AssetRequestStatus.Active) {
				numRequestsCompleted++;
			}
		}
		
		// Example: 4 children with 3 succeeded and 1 failed gives Failed; only 4 of 4 succeeded
		// gives Succeeded.
		if (numRequestsCompleted == numRequests) {
			loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
			status = (numRequestsSucceeded == numRequests) ? AssetRequestStatus.Succeeded : AssetRequestStatus.Failed;
			
			// A finished request that nobody holds is handed to the manager's cleanup pass.
			if (refCount <= 0) {
				AssetManager.RunCleanupPass();
			}
		}
	}
	
	public void Cancel() {
		status = AssetRequestStatus.Canceled;
		
		// We clear the callback, because it won't be called if a request is canceled
		callback = null;

		// Cancels every child as well, including any the constructor retained.
		foreach (IAssetRequest request in requests) {
			request.Cancel();
		}
	}

	/// <summary>
	/// Logs at a level matching the final status; the callback is cleared after it runs, so it
	/// fires at most once.
	/// </summary>
	public void Notify() {
		if (AssetManager.EnableLog) {
			string message = string.Format("Multi asset request {0} - {1} ({2}) ms", status.ToString().ToLower(), lifetimeMilliseconds, loadMilliseconds);
			switch (status) {
				case AssetRequestStatus.Succeeded:
					Debug.Log(message);
					break;
				case AssetRequestStatus.Canceled:
					Debug.LogWarning(message);
					break;
				case AssetRequestStatus.Failed:
					Debug.LogError(message);
					break;
			}
		}
		
		if (callback != null) {
			callback(this);
			callback = null;
		}
	}
	
	public void Cleanup() {
		if (AssetManager.EnableLog) {
			Debug.Log("Cleanup multi asset request");
		}
		
		// Releases the children only if the constructor retained them, which balances those Retain
		// calls.
		if (_retainRequests) {
			foreach (IAssetRequest request in requests) {
				request.Release();
			}
		}

		requests = null;
	}	
}

/// <summary>
/// Subclasses do the work in Start and Update and set asset, error and status; this base supplies
/// reference counting, timing, logging and the one-shot callback.
/// </summary>
public abstract class AssetRequest<T> : IAssetRequest<T> where T : class
{
	public AssetRequest(string assetName, System.Action<IAssetRequest<T>> callback) {
		this.assetName = assetName;
		this.callback = callback;
		this.status = AssetRequestStatus.Created;
	}
	
	public T asset {
		get;
		protected set;
	}
	
	public string assetName {
		get;
		protected set;
	}
	
	public string error {
		get;
		protected set;
	}
	
	public AssetRequestStatus status {
		get;
		protected set;
	}

	public System.Action<IAssetRequest<T>> callback {
		get;
		set;
	}
	
	public int refCount {
		get;
		protected set;
	}
	
	public int numBytesLoaded {
		get;
		protected set;
	}

	public bool isRemoteRequest {
		get;
		protected set;
	}
	
	public long loadMilliseconds {
		get;
		protected set;
	}
	
	public long lifetimeMilliseconds {
		get { return _timer.ElapsedMilliseconds; }
	}

	public void Retain() {
		refCount++;
	}

	/// <summary>
	/// Same rule as the multi request: dropping to zero or below asks the manager for a cleanup
	/// pass.
	/// </summary>
	public void Release() {
		refCount--;
		if (refCount <= 0) {
			AssetManager.RunCleanupPass();
		}
	}
	
	public void Notify() {
		if (AssetManager.EnableLog) {
			// On failure the error text is appended to the logged message.
			string message = string.Format("Asset request {0} {1}<{2}> - {3} ({4}) ms", status.ToString().ToLower(), assetName, typeof(T).Name, lifetimeMilliseconds, loadMilliseconds);
			switch (status) {
				case AssetRequestStatus.Succeeded:
					Debug.Log(message);
					break;
				case AssetRequestStatus.Canceled:
					Debug.LogWarning(message);
					break;
				case AssetRequestStatus.Failed:
					Debug.LogError(message + "\n" + error);
					break;
			}
		}
		
		if (callback != null) {
			callback(this);
			callback = null;
		}
	}

	public virtual void Start() {
		if (status >= AssetRequestStatus.Active) {
			return;
		}

		_startLoadMilliseconds = lifetimeMilliseconds;
		status = AssetRequestStatus.Active;
	}
	
	/// <summary>
	/// The base step only asks for cleanup once the request is finished and unreferenced;
	/// subclasses call it after their own stage work.
	/// </summary>
	public virtual void Update() {
		if (status > AssetRequestStatus.Active && refCount <= 0) {
			AssetManager.RunCleanupPass();
		}
	}

	public virtual void Cancel() {
		status = AssetRequestStatus.Canceled;

		// We clear the callback, because it won't be called if a request is canceled
		callback = null;
	}

	/// <summary>
	/// Drops the reference to the loaded asset; subclasses free the asset itself before calling
	/// this.
	/// </summary>
	public virtual void Cleanup() {
		if (AssetManager.EnableLog) {
			Debug.Log(string.Format("Cleanup asset request {0}<{1}> - {2}", assetName, typeof(T).Name, AssetManager.Timestamp));
		}

		asset = null;
	}
	
	protected long _startLoadMilliseconds;
	protected Stopwatch _timer = Stopwatch.StartNew();
}

/// <summary>
/// At most one of the three stage request fields is non-null at a time, and Update uses that field
/// to tell which stage is running.
/// </summary>
public class AssetBundleFileRequest : AssetRequest<AssetBundle> {
	public readonly AssetManifest.BundleEntry bundle;

	ContentDownloadRequest _contentDownloadRequest;
	BundleComp.UnpackRequest _unpackRequest;
	AssetBundleCreateRequest _fileLoadRequest;
	string _fileLoadPath;
	
	public AssetBundleFileRequest(AssetManifest.BundleEntry bundle, System.Action<IAssetRequest<AssetBundle>> callback) : base(bundle.name, callback) {
		this.bundle = bundle;
	}
	
	/// <summary>
	/// base.Start marks the request Active and records the start time; the cache state then decides
	/// which stage comes first, and the later stages follow on from it.
	/// </summary>
	public override void Start() {
		base.Start();
		
		if (AssetManager.IsUnpacked(bundle)) {
			StartLoadingFromFile();
		} else if (AssetManager.IsReadyToUnpack(bundle)) {
			StartUnpacking(); 
		} else {
			StartDownloading();
		}
	}

	public override void Update() {
		if(status != AssetRequestStatus.Active) {
			return;
		}
		if (_contentDownloadRequest != null) {
			UpdateDownloading();
		} else if (_unpackRequest != null) {
			UpdateUnpacking();
		} else if (_fileLoadRequest != null) {
			UpdateLoadingFromFile();
		}
		base.Update();
	}
	
	public override void Cleanup() {
		if (AssetManager.EnableLog) {
			Debug.Log("Cleanup AssetBundleFileRequest " + assetName);
		}

		if (asset != null) {
			// We don't have any Objects spawned from the assetbundle, so it's fine to unload all individual Object assets
			asset.Unload(false);
		}
		
		base.Cleanup();
	}
	
	/// <summary>
	/// Uses the cache path with the flag set, whereas the download and unpack stages use the
	/// default form of GetCachePath.
	/// </summary>
	void StartLoadingFromFile() {
		_fileLoadPath = AssetManager.GetCachePath(bundle, true);

		if (AssetManager.EnableLog) {
			Debug.Log(string.Format("Loading asset bundle from file {0}:{1} - {2}", assetName, _fileLoadPath, AssetManager.Timestamp));
		}

		_fileLoadRequest = AssetBundle.LoadFromFileAsync(_fileLoadPath);
	}
	
	/// <summary>
	/// A finished load with a null bundle counts as failure; on success loadMilliseconds covers
	/// every stage since Start, not just the file load.
	/// </summary>
	void UpdateLoadingFromFile() {
		if (_fileLoadRequest.isDone) {
			asset = _fileLoadRequest.assetBundle;
			_fileLoadRequest = null;
			
			if (asset == null) {
				this.error = string.Format("Unable to load {0}:{1}", assetName, _fileLoadPath);
				status = AssetRequestStatus.Failed;
			} else {
				loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
				status = AssetRequestStatus.Succeeded;
			}
		}
	}
	
	/// <summary>
	/// Unpacks the archive stored at the bundle's cache path into the shared unpacked-content
	/// directory.
	/// </summary>
	void StartUnpacking() {
		string archivePath = AssetManager.GetCachePath(bundle);
		string outputPath = AssetManager.UnpackedContentCachePath;

		if (AssetManager.EnableLog) {
			Debug.Log(string.Format("Unpacking asset bundle {0}:{1} to {2} - {3}", assetName, archivePath, outputPath, AssetManager.Timestamp));
		}
		
		_unpackRequest = BundleComp.UnpackArchiveAsync(archivePath, outputPath);
	}
	
	/// <summary>
	/// Any other status means the unpack is still running, so the request keeps waiting; on success
	/// the manager is told first, then the file load starts in the same Update.
	/// </summary>
	void UpdateUnpacking() {
		switch (_unpackRequest.status)
		{
			case BundleComp.UnpackResult.Succeeded:
				AssetManager.OnUnpackRequestComplete(_unpackRequest);
				_unpackRequest = null;
				
				StartLoadingFromFile();
				break;
			case BundleComp.UnpackResult.Failed:
				this.error = string.Format("Unable to unpack {0}:{1}", assetName, _unpackRequest.inputPath);
				status = AssetRequestStatus.Failed;
				
				_unpackRequest = null;
				break;
		}
	}
	
	/// <summary>
	/// The download URL comes from the bundle's hash, and the expected size is passed to the
	/// downloader.
	/// </summary>
	void StartDownloading() {
		string assetUrl = AssetManager.AssetUrlForHash(bundle.hash);
		string cachePath = AssetManager.GetCachePath(bundle);

		if (AssetManager.EnableLog) {
			Debug.Log(string.Format("Downloading asset bundle {0}:{1} to {2} - {3}", assetName, assetUrl, cachePath, AssetManager.Timestamp));
		}

		_contentDownloadRequest = ContentDownloader.QueueDownload(assetUrl, cachePath, bundle.size);
	}
	
	/// <summary>
	/// A finished download always goes on to unpacking, never straight to file loading.
	/// </summary>
	void UpdateDownloading() {
		switch (_contentDownloadRequest.status) {
			case ContentDownloadRequestStatus.Succeeded:
				_contentDownloadRequest = null;
				StartUnpacking();
				break;
			case ContentDownloadRequestStatus.Failed:
				// The URL and downloader error are read into the message before the reference is
				// cleared.
				this.error = string.Format("Unable to download {0}:{1}\n{2}", assetName, _contentDownloadRequest.url, _contentDownloadRequest.error);
				_contentDownloadRequest = null;
				status = AssetRequestStatus.Failed;
				break;
		}
	}
}



} // namespace EVVONEX.Unity
