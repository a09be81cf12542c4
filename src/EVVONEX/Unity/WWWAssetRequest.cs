/*
 * Fetches a URL with WWW and converts the response to T through AssetConverter. For a remote URL,
 * the raw bytes go to AssetManager's cache first. Update finishes the request once the WWW is
 * done, and Cancel disposes it early.
 */
using System;
using UnityEngine;

namespace EVVONEX.Unity
{
    public class WWWAssetRequest<T> : AssetRequest<T>
        where T : class
    {
        private readonly string _url;
        private WWW _www;

        public WWWAssetRequest(string assetName, string url, Action<IAssetRequest<T>> callback)
        : base(assetName, callback)
        {
            _url = url;
            isRemoteRequest = !url.StartsWith("file://");
        }

        public override void Start()
        {
            if (status >= AssetRequestStatus.Active) return;
            base.Start();
            _www = new WWW(_url);
        }

        public override void Update()
        {
            if (status == AssetRequestStatus.Active && _www != null && _www.isDone)
            {
                if (!string.IsNullOrEmpty(_www.error))
                {
                    Fail(_www.error);
                }
                else
                {
                    byte[] bytes = _www.bytes;
                    // A null byte array counts as 0 bytes loaded.
                    numBytesLoaded = bytes == null ? 0 : bytes.Length;
                    try
                    {
                        if (isRemoteRequest)
                        {
                            // Caching comes before conversion, so the bytes are cached even if
                            // conversion later fails; an exception from caching lands in the catch
                            // and fails the request.
                            AssetManager.CacheDownloadedAsset(this, bytes);
                        }
                        asset = AssetConverter.Convert<WWW, T>(_www);
                        if (asset == null)
                        {
                            // A null from the converter means no conversion exists, and it is
                            // reported as a failure naming the type and the URL.
                            Fail(string.Format("No conversion from WWW to {0} for {1}", typeof(T).Name, _url));
                        }
                        else
                        {
                            status = AssetRequestStatus.Succeeded;
                        }
                    }
                    catch (Exception ex)
                    {
                        Fail(ex.Message);
                    }
                }
                // Timing and disposal happen on success and on failure alike, so the WWW is never
                // kept once it is done.
                loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
                DisposeWWW();
            }
            base.Update();
        }

        public override void Cancel()
        {
            base.Cancel();
            // The base class cancels first, then the in-flight WWW is released.
            DisposeWWW();
        }

        private void Fail(string message)
        {
            error = message;
            status = AssetRequestStatus.Failed;
        }

        private void DisposeWWW()
        {
            if (_www != null)
            {
                _www.Dispose();
                _www = null;
            }
        }
    }
}
