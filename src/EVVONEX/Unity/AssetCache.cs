using UnityEngine;
using System;
using System.Collections.Generic;

namespace EVVONEX.Unity
{
    /// <summary>
    /// Simple LRU cache for asset objects in-memory.
    /// </summary>
    public class AssetCache
    {
        /// <summary>
        /// Null unless the protected constructor asked for tracking; in that case listeners pin
        /// nothing and entries are evicted only by LRU order.
        /// </summary>
        private Dictionary<object, List<AssetRef>> _objectRefList;
        private Dictionary<object, LinkedList<CallbackRef>> _listenerCallbackMap = new Dictionary<object, LinkedList<CallbackRef>>();
        private Dictionary<string, AssetRef> _assetRefs = new Dictionary<string, AssetRef>();
        /// <summary>
        /// Holds only evictable entries, oldest first. Pinned entries have a null lruListNode and
        /// are not in this list.
        /// </summary>
        private LinkedList<AssetRef> _lruList = new LinkedList<AssetRef>();

        public string DebugName;

        public AssetCache()
        {
        }

        /// <summary>
        /// The public constructor never tracks references, so only derived caches can enable
        /// pinning.
        /// </summary>
        protected AssetCache(bool trackReferences_ = false)
        {
            if (trackReferences_)
            {
                _objectRefList = new Dictionary<object, List<AssetRef>>();
            }
        }

        private bool TrackReferences
        {
            get { return _objectRefList != null; }
        }

        public int Count
        {
            get { return _assetRefs != null ? _assetRefs.Count : 0; }
        }

        protected int LRUCount
        {
            get { return _lruList != null ? _lruList.Count : 0; }
        }

        /// <summary>
        /// Load asset with name 'name', without tracking references.
        /// </summary>
        public void LoadAsset<T>(string name) where T : class
        {
            LoadAsset<T>(name, null, (Action<string, T>)null);
        }

        /// <summary>
        /// Load asset with name 'name', without tracking references.
        /// </summary>
        public void LoadAsset<T>(string name, Action<string, T> callback) where T : class
        {
            LoadAsset<T>(name, null, callback);
        }

        /// <summary>
        /// Load asset with name 'name', without tracking references.
        /// </summary>
        public void LoadAsset<T>(string name, Action<T> callback) where T : class
        {
            LoadAsset<T>(name, null, delegate (string assetName, T asset)
            {
                if (callback != null)
                {
                    callback(asset);
                }
            });
        }

        /// <summary>
        /// Load asset with name 'name', pinning it until ReleaseReferences is called with the same 'listener' pointer.
        /// </summary>
        public void LoadAsset<T>(string name, object listener, Action<T> callback) where T : class
        {
            // Unlike the listener-free overload, this wrapper does not check for a null callback;
            // a null one throws when the asset arrives.
            LoadAsset<T>(name, listener, delegate (string assetName, T asset)
            {
                callback(asset);
            });
        }

        /// <summary>
        /// Load asset with name 'name'.
        /// </summary>
        /// <remarks>
        /// This function increments the internal reference counter for name if it is already resident,
        /// or kicks off an AssetRequest and prevents it from being evicted in the meanwhile.
        /// 
        /// The callback is expected to take two arguments, a string containing the asset 'name',
        /// and the loaded asset itself.
        /// 
        /// If callback is provided and the asset has no request outstanding, it is called immediately;
        /// otherwise it is queued and called once the request completes.
        /// </remarks>
        public virtual void LoadAsset<T>(string name, object listener, Action<string, T> callback = null) where T : class
        {
            AssetRef assetRef;

            // A second load of an existing name does not check T, so a caller can receive null
            // from the "as T" cast when the stored asset has another type.
            if (_assetRefs.TryGetValue(name, out assetRef))
            {
                // already resident. reset its LRU count.
                Touch(assetRef);
            }
            else
            {
                // not resident. get it.
                assetRef = new AssetRef();
                assetRef.name = name;
                // Added to the LRU list before the request starts so an entry still loading can be
                // evicted, and its request canceled, by a Flush.
                assetRef.lruListNode = _lruList.AddLast(assetRef);
                assetRef.assetRequest = AssetManager.RequestAsset<T>(name, delegate (IAssetRequest<T> req)
                {
                    assetRef.asset = req.asset;
                    assetRef.assetRequest = null;
                    RunCallbacks(assetRef);
                });

                // Stored after RequestAsset returns; if the completion callback fires
                // synchronously, the entry is filled before it is put in the map.
                _assetRefs[name] = assetRef;
            }

            if (TrackReferences && listener != null)
            {
                List<AssetRef> assetRefList;

                if (!_objectRefList.TryGetValue(listener, out assetRefList))
                {
                    assetRefList = new List<AssetRef>();
                    _objectRefList.Add(listener, assetRefList);
                }

                // A listener pins each asset once: repeated loads of the same name by the same
                // listener add no further reference count.
                AddAssetRefToRefCountList(assetRefList, assetRef);
            }

            // if a callback is specified, it is called right away when no request is outstanding,
            // otherwise it is queued until the request completes.
            if (callback != null)
            {
                // A null request means the asset is already resolved, though the asset may be null
                // if the load failed.
                if (assetRef.assetRequest == null)
                {
                    callback(name, assetRef.asset as T);
                }
                else
                {
                    CallbackRef callbackRef = new CallbackRef();

                    // Callbacks without a listener are grouped under the cache itself, so
                    // CancelCallbacks(this) cancels all of them.
                    callbackRef.listener = listener != null ? listener : this;
                    callbackRef.callback = delegate (object obj)
                    {
                        callback(name, obj as T);
                    };

                    LinkedList<CallbackRef> callbackList;

                    if (!_listenerCallbackMap.TryGetValue(callbackRef.listener, out callbackList))
                    {
                        callbackList = new LinkedList<CallbackRef>();
                        _listenerCallbackMap[callbackRef.listener] = callbackList;
                    }

                    if (assetRef.callbacks == null)
                    {
                        assetRef.callbacks = new List<LinkedListNode<CallbackRef>>();
                    }

                    // The node is kept both in the listener's list for cancellation and on the
                    // asset for delivery; either side may remove it first.
                    assetRef.callbacks.Add(callbackList.AddLast(callbackRef));
                }
            }
        }

        // increment ref counter on the given assetRef.
        // also add assetRef to the given listener's ref count list to track it's contribution.
        private void AddAssetRefToRefCountList(List<AssetRef> assetRefList_, AssetRef assetRef_)
        {
            // The Contains check is a linear scan, so listeners holding many assets make repeated
            // loads slower.
            if (assetRefList_.Contains(assetRef_))
            {
                return;
            }

            assetRefList_.Add(assetRef_);

            // The first reference takes the entry out of the LRU list, so Flush cannot evict it
            // while it is held.
            if (assetRef_.lruListNode != null)
            {
                _lruList.Remove(assetRef_.lruListNode);
                assetRef_.lruListNode = null;
            }

            assetRef_.refCount++;
        }

        // decrements ref counter on a given assetRef.
        // also removes the assetRef from the given listener's ref count list.
        private void DecrementAssetRefCount(AssetRef assetRef)
        {
            assetRef.refCount--;

            // Only the drop to zero should re-add the node. This method does not check whether it
            // is already in the list.
            if (assetRef.refCount <= 0)
            {
                assetRef.lruListNode = _lruList.AddLast(assetRef);
            }
        }

        /// <summary>
        /// Add a pre-existing asset to the cache with the given name.
        /// </summary>
        public virtual void AddAsset<T>(string name, T asset) where T : class
        {
            AssetRef assetRef = null;
            bool isExistingAsset = _assetRefs.TryGetValue(name, out assetRef);

            if (isExistingAsset)
            {
                // cancel any outstanding request to load this, because we're manually registering an asset.
                if (assetRef.assetRequest != null)
                {
                    assetRef.assetRequest.Cancel();
                    assetRef.assetRequest = null;
                }

                assetRef.asset = asset;

                // A pinned entry has no LRU node; Touch skips it only when tracking is on.
                Touch(assetRef);
                RunCallbacks(assetRef);

            }
            else
            {
                assetRef = new AssetRef();
                assetRef.name = name;
                assetRef.asset = asset;
                assetRef.lruListNode = _lruList.AddLast(assetRef);

                _assetRefs[name] = assetRef;
            }
        }

        /// <summary>
        /// Release all references to loaded assets contributed by the given reference holder.
        /// </summary>
        public void ReleaseReferences(object refHolder_)
        {
            // Callbacks are canceled first so nothing is delivered to a holder that has just
            // released its references.
            CancelCallbacks(refHolder_);

            if (_objectRefList != null && refHolder_ != null)
            {
                List<AssetRef> assetRefList;
                if (_objectRefList.TryGetValue(refHolder_, out assetRefList))
                {
                    // Removed before decrementing, so the holder keeps no reference to assets that
                    // are about to become evictable.
                    _objectRefList.Remove(refHolder_);

                    for (int i = 0, count = assetRefList.Count; i < count; i++)
                    {
                        AssetRef assetRef = assetRefList[i];
                        DecrementAssetRefCount(assetRef);
                    }
                }
            }
        }

        /// <summary>
        /// Forcibly releases all reference holders' references.
        /// </summary>
        public bool ForceReleaseAllReferences(bool flush_)
        {
            if (_objectRefList != null)
            {
                // Decrements each holder's contribution once per asset, the same as calling
                // ReleaseReferences for every holder.
                foreach (KeyValuePair<object, List<AssetRef>> kvp in _objectRefList)
                {
                    CancelCallbacks(kvp.Key);

                    foreach (AssetRef assetRef in kvp.Value)
                    {
                        DecrementAssetRefCount(assetRef);
                    }
                }

                _objectRefList.Clear();
            }

            if (flush_)
            {
                return Flush();
            }

            return false;
        }

        /// <summary>
        /// Discard some assets.
        /// </summary>
        /// <param name="maxRequestsToKeep">Maximum number of asset cached to keep.</param>
        public virtual bool Flush(int maxRequestsToKeep)
        {
            // Returns false when nothing is evicted, and true when at least one entry is removed.
            if (_lruList.Count <= maxRequestsToKeep)
            {
                return false;
            }

            while (_lruList.Count > maxRequestsToKeep)
            {
                // Evicts from the front, where the least recently used unpinned entries sit. With
                // a limit of 2 and five entries, the three oldest go.
                LinkedListNode<AssetRef> lruListNode = _lruList.First;
                AssetRef assetRef = lruListNode.Value;

                _lruList.RemoveFirst();

                _assetRefs.Remove(assetRef.name);

                if (assetRef.assetRequest != null)
                {
                    assetRef.assetRequest.Cancel();
                }

                if (assetRef.callbacks != null)
                {
                    for (int i = 0, count = assetRef.callbacks.Count; i < count; i++)
                    {
                        // Waiting callbacks are removed without being called, so their callers are
                        // never told the load ended.
                        RemoveCallback(assetRef.callbacks[i]);
                    }
                }

                assetRef.assetRequest = null;
                assetRef.asset = null;
                assetRef.callbacks = null;
                assetRef.lruListNode = null;
            }

            return true;
        }

        /// <summary>
        /// Discard all unreferenced assets.
        /// </summary>
        /// <returns>False if there was nothing to flush, otherwise true.</returns>
        public bool Flush()
        {
            return this.Flush(0);
        }

        public void CancelCallbacks(object listener)
        {
            LinkedList<CallbackRef> callbackList;
            if (_listenerCallbackMap.TryGetValue(listener, out callbackList))
            {
                while (callbackList.Count > 0)
                {
                    RemoveCallback(callbackList.First);
                }
            }
        }

        private void Touch(AssetRef assetRef)
        {
            // Without tracking every entry sits in the LRU list; with it, only unpinned entries
            // (refCount 0) do and can be moved.
            if (!TrackReferences || (TrackReferences && assetRef.refCount == 0))
            {
                _lruList.Remove(assetRef.lruListNode);
                // Moving the node to the end marks it most recently used, so it is evicted last.
                _lruList.AddLast(assetRef.lruListNode);
            }
        }

        private void RunCallbacks(AssetRef assetRef)
        {
            if (assetRef.callbacks != null)
            {
                List<LinkedListNode<CallbackRef>> callbackList = assetRef.callbacks;

                // The list is detached before any callback runs, so a callback that loads or adds
                // the same asset starts a new list instead of changing this one during the loop.
                assetRef.callbacks = null;

                for (int i = 0, count = callbackList.Count; i < count; i++)
                {
                    LinkedListNode<CallbackRef> callbackRefNode = callbackList[i];

                    // A node whose List is null was already removed by CancelCallbacks or Flush.
                    if (callbackRefNode.List == null)
                    {
                        // this callback was cancelled. just ignore it.
                        continue;
                    }

                    Action<object> callback = callbackRefNode.Value.callback;
                    // Removed before the call, so a callback that cancels its own listener cannot
                    // run twice or remove it again.
                    RemoveCallback(callbackRefNode);
                    if (callback != null)
                    {
                        callback(assetRef.asset);
                    }
                }
            }
        }

        private void RemoveCallback(LinkedListNode<CallbackRef> callbackRefNode)
        {
            LinkedList<CallbackRef> callbackList = callbackRefNode.List;

            if (callbackList == null)
            {
                // already removed. maybe even recycled! walk away!
                return;
            }

            callbackList.Remove(callbackRefNode);

            // Empty per-listener lists are dropped so the map does not keep listeners alive.
            if (callbackList.Count == 0)
            {
                _listenerCallbackMap.Remove(callbackRefNode.Value.listener);
            }

            callbackRefNode.Value.callback = null;
            callbackRefNode.Value.listener = null;
            // Clearing the node lets a stale reference held elsewhere find nothing to call.
            callbackRefNode.Value = null;
        }

        protected void DebugLog(string message_)
        {
            Console.WriteLine("AC " + DebugName + ": " + message_);
        }

        protected void DebugLog(string format_, params object[] args_)
        {
            DebugLog(string.Format(format_, args_));
        }

        public void DebugDump(bool verbose_ = false)
        {
            DebugLog("DebugDump: {0} items,  {1} in LRU", _assetRefs.Count, _lruList.Count);

            if (verbose_)
            {
                foreach (AssetRef assetRef in _assetRefs.Values)
                {
                    DebugLog("    refCount: {0}  name: '{1}' ", assetRef.refCount, assetRef.name);
                }

                if (TrackReferences)
                {
                    DebugLog("  object Refs: {0}", _objectRefList.Count);

                    foreach (KeyValuePair<object, List<AssetRef>> kvp in _objectRefList)
                    {
                        DebugLog("    object: {0}", kvp.Key);

                        foreach (AssetRef assetRef in kvp.Value)
                        {
                            DebugLog("      asset: '{0}'", assetRef.name);
                        }
                    }
                }
            }
        }

        private class AssetRef
        {
            public string name;
            public IAssetRequest assetRequest;
            public object asset;
            public List<LinkedListNode<CallbackRef>> callbacks;
            public LinkedListNode<AssetRef> lruListNode;
            public int refCount = 0;
        }

        private class CallbackRef
        {
            public object listener;
            public Action<object> callback;
        }
    }
}
