using System;
using System.Security.Cryptography.X509Certificates;

namespace EVVONEX.Unity
{
	/// <summary>
	/// Unknown is zero, so an uninitialised status reads as invalid rather than Created.
	/// </summary>
	public enum AssetRequestStatus
	{
		Unknown,		// invalid state
		Created,
		Pending,		// in holding queue waiting for other requests to complete
		Active,
		Canceled,
		Succeeded,
		Failed,
		Loading = Active,
		CheckingCache = Pending
	}

	public interface IAssetRequest
	{
		// interface
		string assetName { get; } 				// name of asset being requested
		string error { get; }		    		// error
		AssetRequestStatus status { get; }		// request status
		int refCount { get; }					// number of caches or instances that hold a ref count to this request
		int numBytesLoaded { get; }				// number of bytes loaded from cache or remote source
		long loadMilliseconds { get; }			// number of ticks it took to load the asset from cache or remote location
		long lifetimeMilliseconds { get; }		// number of ticks from start to release
		bool isRemoteRequest { get; }			// whether the request results in downloading from the server

		/// <summary>
		/// Each Retain is paired with one Release; refCount is the count still outstanding.
		/// </summary>
		void Retain();      					// retain a reference to this request
		void Release();							// release a reference count to this request
		void Start();							// start the request
		void Update();							// update the reqest - call every frame from <MonoBehaviour.Update()>
		void Notify();							// notify the instance that we've finished
		void Cancel(); 							// cancel the action of this request
		void Cleanup();							// whatever this request is storing in its data can be cleaned up if no instances alive
	}

	public interface IAssetRequestInstance
	{
		// pass in the instances
		bool IsInstanceOf(IAssetRequest req);	// check request matches this instance
	}

	// generic asset request
	public interface IAssetRequest<T> : IAssetRequest where T : class
	{
		/// <summary>
		/// T is constrained to reference types, so asset can hold null.
		/// </summary>
		T asset { get; }
		
		// a callback to trigger when the request has completed
		Action<IAssetRequest<T>>	callback { get; set; }
	}
}
