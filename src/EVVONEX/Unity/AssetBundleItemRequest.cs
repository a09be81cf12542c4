using UnityEngine;
using System;
using Object = UnityEngine.Object;


namespace EVVONEX.Unity
{
    /// <summary>
    /// AssetRequest implementation that loads assets contained within an AssetBundle.
    /// </summary>
    public class AssetBundleItemRequest<T> : AssetRequest<T>
        where T : class
    {
        protected IAssetRequest<AssetBundle> _packageRequest;
        protected AssetBundleRequest _itemRequest;
        protected string _packageName;

        /// <summary>
        /// Holds a retain on the package request from construction until the item resolves or
        /// Cleanup runs, so the bundle is not released while an item is still being read from it.
        /// </summary>
        public AssetBundleItemRequest(string assetName, IAssetRequest<AssetBundle> packageRequest, string packageName, Action<IAssetRequest<T>> callback)
        : base(assetName, callback)
        {
            _packageName = packageName;
            _packageRequest = packageRequest;
            _packageRequest.Retain();
        }

        public override void Update()
        {
            // load bundle and request asset load once it becomes available
            if (this.status == AssetRequestStatus.Active)
            {
                bool assetLoaded = false;

                // first step is waiting for source bundle to be available
                if (_itemRequest == null)
                {
                    // Any other package status means the bundle is still loading, so this frame
                    // does nothing and the check repeats on the next Update.
                    switch (_packageRequest.status)
                    {
                        case AssetRequestStatus.Succeeded:
                            // The item is looked up by the asset's file name without extension,
                            // which the caller passes as the package name.
                            asset = _packageRequest.asset.LoadAsset(_packageName, typeof(T)) as T;
                            assetLoaded = true;
                            break;

                        case AssetRequestStatus.Canceled:
                        case AssetRequestStatus.Failed:
                            // A canceled or failed package gives this item the same status, and
                            // the package request stays retained until Cleanup.
                            status = _packageRequest.status;
                            break;
                    }
                }
                else if (_itemRequest.isDone)
                {
                    asset = _itemRequest.asset as T;
                    assetLoaded = true;
                }

                if (assetLoaded)
                {
                    // done processing the bundle
                    if (asset == null)
                    {
                        status = AssetRequestStatus.Failed;
                        error = "AssetBundleItemNotFound";
                    }
                    else
                    {
                        status = AssetRequestStatus.Succeeded;
                    }

                    loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;

                    // Releasing here and nulling the field keeps Cleanup from releasing the same
                    // request a second time.
                    _packageRequest.Release();
                    _packageRequest = null;
                }
            }

            // Runs after the status change so the base update sees the finished state in this same
            // frame.
            base.Update();
        }

        public override void Cleanup()
        {
            // release any request being held only for cleanup
            if (_packageRequest != null)
            {
                _packageRequest.Release();
                _packageRequest = null;
            }

            // unfortunately, AssetBundleRequest has no cancel, so we can only orphan the request
            _itemRequest = null;
        }
    }
}
