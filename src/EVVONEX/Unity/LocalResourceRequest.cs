/*
 * Loads an asset from Unity's Resources asynchronously: Start issues the load, and Update polls it
 * until it is done, then sets the result and the timing.
 */
using System;
using UnityEngine;

namespace EVVONEX.Unity
{
    public class LocalResourceRequest<T> : AssetRequest<T>
        where T : class
    {
        private ResourceRequest _request;

        public LocalResourceRequest(string assetName, Action<IAssetRequest<T>> callback)
        : base(assetName, callback)
        {
        }

        public override void Start()
        {
            // Once the request is Active or later, Start does nothing, so calling it again never
            // issues a second load.
            if (status >= AssetRequestStatus.Active) return;
            base.Start();
            _request = Resources.LoadAsync(assetName, typeof(T));
        }

        public override void Update()
        {
            if (status == AssetRequestStatus.Active && _request != null && _request.isDone)
            {
                // as T turns an asset of the wrong type into null, which is then reported as not
                // found.
                asset = _request.asset as T;
                _request = null;
                if (asset == null)
                {
                    error = "Resource not found: " + assetName;
                    status = AssetRequestStatus.Failed;
                }
                else
                {
                    status = AssetRequestStatus.Succeeded;
                }
                loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
            }
            base.Update();
        }
    }
}
