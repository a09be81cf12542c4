/*
 * Gives one caller its own view of a load that another request performs. The base request is
 * retained on construction and released once in Cleanup. Update copies the base's outcome when
 * that request moves past Loading, and the base class then handles the callback.
 */
using System;

namespace EVVONEX.Unity
{
    public class AssetRequestInstance<T> : AssetRequest<T>, IAssetRequestInstance
        where T : class
    {
        private readonly IAssetRequest<T> _baseRequest;
        private bool _released;

        public AssetRequestInstance(IAssetRequest<T> baseRequest, Action<IAssetRequest<T>> callback)
        : base(baseRequest.assetName, callback)
        {
            _baseRequest = baseRequest;
            _baseRequest.Retain();
        }

        public override void Update()
        {
            // The copy happens only while Active, so it happens once; the load time counts from
            // this instance's own start, not from the base's.
            if (status == AssetRequestStatus.Active && _baseRequest.status > AssetRequestStatus.Loading)
            {
                asset = _baseRequest.asset;
                error = _baseRequest.error;
                numBytesLoaded = _baseRequest.numBytesLoaded;
                isRemoteRequest = _baseRequest.isRemoteRequest;
                loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
                status = _baseRequest.status;
            }
            base.Update();
        }

        public override void Cleanup()
        {
            // The _released flag makes repeated Cleanup calls release the base only once.
            if (!_released)
            {
                _released = true;
                _baseRequest.Release();
            }
            base.Cleanup();
        }

        public bool IsInstanceOf(IAssetRequest req)
        {
            // This compares references, so only the same request object matches.
            return _baseRequest == req;
        }
    }
}
