/*
 * Wraps a native social-account library through Unity's Android Java bridge: static methods query
 * login state and the current user, open login and account scenes, and fetch access tokens and
 * identity lists. Asynchronous calls first register a C# callback with BFPluginListener and get
 * back an id. They then hand the native side a Java listener proxy. When the native work finishes,
 * the proxy calls UnitySendMessage on BFPluginListener's HandleUnityMessage with that id, so the
 * C# callback runs on Unity's main thread rather than on the Java thread that fired the listener.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class RaveUser {
	public bool isGuest;
	public string displayName;
	public string realName;
	public string username;
	public string email;
	public string raveId;
	public string facebookId;
	public string twitterId;
	public string googlePlusId;
	public string thirdPartyId;
	public string gender;
	public string pictureURL;
}

public class RaveContact {
	public RaveUser user;
	public bool isEmail;
	public bool isRaveSocial;
	public bool isFacebook;
	public bool isTwitter;
	public bool isGooglePlus;	
	public Dictionary<string,string> externalIds;
	public string displayName;
	public string thirdPartySource;
	public string key;
}

public class RaveSocial {
#region Android Bindings
	/// <summary>
	/// Each of these properties builds a new Java class wrapper on every access, and nothing is
	/// cached between calls.
	/// </summary>
	private static AndroidJavaObject _lorvozaRave {
		get { return new AndroidJavaClass("com.dalrivel.bfglib.bfgreporting.lorvozaRave"); }
	}
	
	private static AndroidJavaObject _lorvozaRaveInstance {
		get { return new AndroidJavaClass("com.dalrivel.bfglib.bfgreporting.lorvozaRave").CallStatic<AndroidJavaObject>("sharedInstance"); }
	}
	
	private static AndroidJavaClass _raveUsersClass {
		get { return new AndroidJavaClass("co.ravesocial.sdk.core.RaveUsers"); }
	}
	
	private static AndroidJavaClass _unityPlayer {
		get { return new AndroidJavaClass("com.unity3d.player.UnityPlayer"); }
	}
#endregion
#region Conversión Helpers
	/// <summary>
	/// Makes one bridge call per field and copies each result into a plain RaveUser, so callers
	/// hold no Java reference.
	/// </summary>
	private static RaveUser CreateRaveUserFromJavaObject(AndroidJavaObject user)
	{
		return new RaveUser() {
			isGuest = user.Call<bool>("isGuest"),
			displayName = user.Call<string>("getDisplayName"),
			realName = user.Call<string>("getRealName"),
			username = user.Call<string>("getUsername"),
			email = user.Call<string>("getEmail"),
			raveId = user.Call<string>("getRaveId"),
			facebookId = user.Call<string>("getFacebookId"),
			twitterId = user.Call<string>("getTwitterId"),
			googlePlusId = user.Call<string>("getGooglePlusId"),
			thirdPartyId = user.Call<string>("getThirdPartyId"),
			pictureURL = user.Call<string>("getPictureURL")
		};
	}
#endregion
#region State
	public static bool IsEnabled () {
		return true;
	}
	
	/// <summary>
	/// The Java listener ignores the status and error it receives and forwards only the callback
	/// id, so loginHandler learns that the status changed but not what it changed to.
	/// </summary>
	public static void Initialize (Action loginHandler) {
		string callbackListenerName = "BFPluginListener";
		string callbackMethodName = "HandleUnityMessage";

		string callbackId = BFPluginListener.Instance.RegisterCallback((string data) => {
			loginHandler();
		});
		
		AndroidJavaObject activity = _unityPlayer.GetStatic<AndroidJavaObject> ("currentActivity");
		
		// Installation happens on the Android UI thread, so Initialize returns before the listener
		// is in place.
		activity.Call ("runOnUiThread", new AndroidJavaRunnable (() => {
			_lorvozaRaveInstance.Call (
				"setupLoginStatusCallbackWithExternalCallback", 
				new RaveLoginStatusListener(() => {
					_unityPlayer.CallStatic("UnitySendMessage", callbackListenerName, callbackMethodName, callbackId);
				})
			);
		}));
	}
	
	/// <summary>
	/// The scene is built with the current activity and shown on the UI thread. The callback runs
	/// when the scene completes, whatever its outcome, because the listener discards the result,
	/// the sign-up data and any error.
	/// </summary>
	public static void ShowLoginScene (Action callback = null) {
		string callbackListenerName = "BFPluginListener";
		string callbackMethodName = "HandleUnityMessage";
		string callbackId = BFPluginListener.Instance.RegisterCallback((string data) => {
			if(callback != null) {
				callback();
			}
		});
		
		AndroidJavaObject activity = _unityPlayer.GetStatic<AndroidJavaObject> ("currentActivity");
		
		activity.Call ("runOnUiThread", new AndroidJavaRunnable (() => {
			AndroidJavaObject raveSigninScene = new AndroidJavaObject ("co.ravesocial.pellarascenepack.ui.scene.impl.RaveLoginScene", new object[] { activity });
			PellaRaSceneCompleteListener sceneCompleteListener = new PellaRaSceneCompleteListener(() => {
				_unityPlayer.CallStatic("UnitySendMessage", callbackListenerName, callbackMethodName, callbackId);
			});
			raveSigninScene.Call ("setSceneCompleteListener", sceneCompleteListener);
			raveSigninScene.Call ("show");
		}));
	}
	
	/// <summary>
	/// Same flow as ShowLoginScene, with the account-info scene.
	/// </summary>
	public static void ShowAccountInfoScreen (Action callback = null) {
		string callbackListenerName = "BFPluginListener";
		string callbackMethodName = "HandleUnityMessage";
		string callbackId = BFPluginListener.Instance.RegisterCallback((string data) => {
			if(callback != null) {
				callback();
			}
		});
		
		AndroidJavaObject activity = _unityPlayer.GetStatic<AndroidJavaObject> ("currentActivity");
		
		activity.Call ("runOnUiThread", new AndroidJavaRunnable (() => {
			AndroidJavaObject raveAccountInfoScene = new AndroidJavaObject ("co.ravesocial.pellarascenepack.ui.scene.impl.RaveAccountInfoScene", new object[] { activity });
			PellaRaSceneCompleteListener sceneCompleteListener = new PellaRaSceneCompleteListener(() => {
				_unityPlayer.CallStatic("UnitySendMessage", callbackListenerName, callbackMethodName, callbackId);
			});
			raveAccountInfoScene.Call ("setSceneCompleteListener", sceneCompleteListener);
			raveAccountInfoScene.Call ("show");
		}));
	}
	
	public static bool IsLoggedIn () {
		return _lorvozaRaveInstance.Call<bool>("isRaveInitialized");
	}

	public static bool IsAnonymous () {
		return _lorvozaRaveInstance.Call<bool>("isCurrentGuest");
	}
#endregion
#region
	public static RaveUser GetUser ()
	{
		AndroidJavaObject current = _raveUsersClass.CallStatic<AndroidJavaObject>("getCurrent");
		return CreateRaveUserFromJavaObject (current);
	}
	
	public static string GetCurrentRaveId () {
		return _lorvozaRaveInstance.Call<string> ("currentRaveId");
	}
	
	public static string GetCurrentRaveDisplayName () {
		return _lorvozaRave.CallStatic<string> ("currentRaveDisplayName");
	}
	
	/// <summary>
	/// Java-side listener for fetchAccessToken. Errors are logged line by line, and the callback is
	/// still invoked.
	/// </summary>
	class AccessTokenListener : AndroidJavaProxy {
		private Action<string> _callback;
		public AccessTokenListener(Action<string> callback) : base ("co.ravesocial.sdk.core.AccessTokenListener") {
			_callback = callback;
		}
		
		public void onComplete(string token, AndroidJavaObject raveException) {
			if(raveException != null) {
				string[] messages = raveException.Call<string[]>("getMessages");
				foreach(string error in messages) {
					Console.WriteLine(error);
				}
				Debug.Log("Unable to get access token for RaveUser");
			}
			if(_callback != null) {
				_callback(token);
			}
		}
		
		/// <summary>
		/// Overload for calls whose first argument does not arrive as a string; it forwards null in
		/// place of a token.
		/// </summary>
		public void onComplete(AndroidJavaObject junk, AndroidJavaObject raveException) {
			if(raveException != null) {
				string[] messages = raveException.Call<string[]>("getMessages");
				foreach(string error in messages) {
					Console.WriteLine(error);
				}
				Debug.Log("Unable to get access token for RaveUser");
			}
			if(_callback != null) {
				_callback(null);
				
			}
		}
	}
	
	/// <summary>
	/// The token travels back appended to the id. For example, id "7" and token "abc" send "7:abc",
	/// while a null or empty token sends the bare id.
	/// </summary>
	public static void GetUserAccessToken(Action<string> callback)
	{
		string callbackListenerName = "BFPluginListener";
		string callbackMethodName = "HandleUnityMessage";
		string callbackId = BFPluginListener.Instance.RegisterCallback((string token) => {
			callback(token);
		}, true);
		_raveUsersClass.CallStatic("fetchAccessToken", new AccessTokenListener((token) => {
			string data = string.IsNullOrEmpty(token) ? callbackId : (callbackId + ":" + token);
			_unityPlayer.CallStatic("UnitySendMessage", callbackListenerName, callbackMethodName, data);
		}));
	}
	
	public static void CheckReadinessOfProvider(string provider, Action<bool> callback)
	{
		callback(false);
	}
	
	public static void FetchAllExternalContacts(RaveContactsFilter filter, Action<RaveUser[]> callback)
	{
		callback(new RaveUser[]{});
	}
	
	public static void FetchExternalContactsFromProvider(string provider, RaveContactsFilter filter, Action<RaveUser[]> callback)
	{
		callback(new RaveUser[]{});
	}
	
	public static void FetchAllContactsUsingThisApplication(Action<RaveContact[]> callback)
	{
		callback(new RaveContact[]{});
	}
	
	class RaveIdentitiesListener : AndroidJavaProxy {
		private Action<string[]> _callback;
		public RaveIdentitiesListener(Action<string[]> callback) : base ("co.ravesocial.sdk.core.RaveUsersManager$RaveIdentitiesListener") {
			_callback = callback;
		}
		
		public void onComplete(AndroidJavaObject identities, AndroidJavaObject raveException) {
			// A failed fetch gives no list, which is passed on as no ids; raveException is ignored.
			int size = identities == null ? 0 : identities.Call<int>("size");
			string[] ids = new string[size];
			for(int i = 0; i < size; i++) {
				ids[i] = identities.Call<string>("get", i);
			}
			_callback(ids);
		}
	}
	
	/// <summary>
	/// Ids are joined with commas for the trip through UnitySendMessage and split on commas again
	/// in the registered callback, so an id containing a comma arrives as separate entries. For
	/// example, ids "a" and "b" are sent as "a,b" after the id prefix.
	/// </summary>
	public static void FetchAllIdentities (Action<string[]> callback)
	{
		string callbackListenerName = "BFPluginListener";
		string callbackMethodName = "HandleUnityMessage";
		string callbackId = BFPluginListener.Instance.RegisterCallback((data) => {
			string[] identities = data.Split((new char[]{','}));
			callback(identities);
		});
		_raveUsersClass.CallStatic("fetchIdentities", new RaveIdentitiesListener((ids) => {
			_unityPlayer.CallStatic("UnitySendMessage", callbackListenerName, callbackMethodName, callbackId+":"+string.Join(",", ids));
		}));
	}
	
	public static string GetCurrentAuthenticatedPlugin ()
	{
		return _lorvozaRaveInstance.Call<string>("getCurrentAuthenticatedPlugin");
	}
	
#endregion
	/// <summary>
	/// Forwards scene completion with no arguments; the result, sign-up data and exception are all
	/// dropped.
	/// </summary>
	class PellaRaSceneCompleteListener : AndroidJavaProxy {
		private Action _callback;
		public PellaRaSceneCompleteListener(Action callback) : base ("co.ravesocial.pellarascenepack.PellaRaSceneCompleteListener") {
			_callback = callback;
		}
		
		public void onSceneComplete(AndroidJavaObject result, AndroidJavaObject signUpData, AndroidJavaObject raveException) {
			if(_callback != null) {
				_callback();
			}
		}
	}
	
	/// <summary>
	/// Fires the callback on every login status change; the status and exception are not passed on.
	/// </summary>
	class RaveLoginStatusListener : AndroidJavaProxy {
		private Action _callback;
		public RaveLoginStatusListener(Action callback) : base ("co.ravesocial.sdk.login.RaveLoginStatusListener") {
			_callback = callback;
		}

		public void onLoginStatusChanged(AndroidJavaObject loginStatus, AndroidJavaObject raveException) {
			_callback();
		}
	}
}
