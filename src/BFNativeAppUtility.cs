using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class  BFNativeAppUtility {
	#region IDs for sending callbacks from platform-specific native code
	/// <summary>
	/// IDs for sending callbacks from platform-specific native code
	/// These MUST match the IDs below in BFPlugin-iOS.mm and BFPlugin-Android.mm
	/// </summary>
	private static string button1CallbackID = null;
	/// <summary>
	/// Each button callback unregisters the other one, so only the first press fires and the unused
	/// callback is not left registered.
	/// </summary>
	private static string button2CallbackID;
    #endregion

    #region Monkey Mono
    #region Memory Usage
    /// <summary>
    /// This function takes a snapshot of the current allocation for mono. This measures
    /// the current amount of used memory for mono.
    ///
    /// Note that, it does not account for unused but allocated mdepps in mono. Mono's garbage collector
    /// used mdepp allocation when it is resizing various buffers for GC operation. The part of mdepps that
    /// is not used by GC operation is not included in the mono heap report
    /// </summary>
    /// <returns></returns>
    [DllImport("mono")] private static extern long mono_gc_get_used_size();
    /// <summary>
    /// This function takes a snapshot of the current allocation for mono. This measures
    /// the size of managed heap of mono VM
    /// 
    /// Note that, it does not account for unused but allocated mdepps in mono. Mono's garbage collector
    /// used mdepp allocation when it is resizing various buffers for GC operation. The part of mdepps that
    /// is not used by GC operation is not included in the mono heap report
    /// </summary>
    /// <returns></returns>
    [DllImport("mono")] private static extern long mono_gc_get_heap_size();
    #endregion
    #endregion

    #region native Android App utility methods
    public static long GetSystemUptimeMilliseconds() {
		// GetSystemUptime returns microseconds, so dividing by 1000 gives milliseconds.
		return GetSystemUptime() / 1000;
	}

	public static void ShowNativeAlert(string title, string message, string buttonText, Action callback) {
		AndroidJavaClass  unityPlayerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
		AndroidJavaObject activity = unityPlayerClass.GetStatic<AndroidJavaObject>("currentActivity");

		activity.Call("runOnUiThread", new AndroidJavaRunnable(() => {
			activity.Call("showAlert", title, message, buttonText, "BFPluginListener", "HandleUnityMessage",
				BFPluginListener.Instance.RegisterCallback(data => {
						callback();
					}, autoUnregister: true));
		}));
	}

	public static void Show2ButtonNativeAlert(string title, string message, string button1Text, Action button1Callback, string button2Text, Action button2Callback) {
		AndroidJavaClass  unityPlayerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
		AndroidJavaObject activity = unityPlayerClass.GetStatic<AndroidJavaObject>("currentActivity");

		// Both IDs are registered before the UI-thread call, so the Java alert receives both.
		button1CallbackID = BFPluginListener.Instance.RegisterCallback(data => { if (button2CallbackID != null) BFPluginListener.Instance.UnregisterCallback(button2CallbackID); button1Callback(); }, autoUnregister: true);
		button2CallbackID = BFPluginListener.Instance.RegisterCallback(data => { if (button1CallbackID != null) BFPluginListener.Instance.UnregisterCallback(button1CallbackID); button2Callback(); }, autoUnregister: true);

		activity.Call("runOnUiThread", new AndroidJavaRunnable(() => {
			activity.Call("show2ButtonAlert", title, message, button1Text, button2Text, "BFPluginListener", "HandleUnityMessage",
				button1CallbackID, button2CallbackID);
		}));
	}

    public static int GetMonoHeapUsedSize()
    {
        // The casts to int truncate values above int.MaxValue.
        return (int)mono_gc_get_used_size();
    }

    public static int GetMonoHeapReservedSize()
    {
        return (int)mono_gc_get_heap_size();
    }

    public static long GetUsedOSMemory() { return 0;} // not supported on android

    public static long GetFreeOSMemory() { return 0;} // not supported on android

    static AndroidJavaClass _SystemClock;

    public static long GetSystemUptime()
    {
        if (_SystemClock == null) {
            _SystemClock = new AndroidJavaClass("android.os.SystemClock");
        }

        // elapsedRealtime is in milliseconds and multiplying by 1000 gives microseconds. The Java
        // class is created on first use and then cached.
        var uptime =  _SystemClock.CallStatic<long>("elapsedRealtime") * 1000;
        return uptime;
    }

	public static void RegisterForMemoryWarnings(Action callback) {} // not supported on android

	public static void UnregisterForMemoryWarnings() {} // not supported on android

	public static void ConfigureLibGC() {}


	public static bool ShouldMuteSecondaryAudio() {
		return false;
	}

	public static long GetFreeDiskSpace() {
		using (var environmentClass = new AndroidJavaClass("android.os.Environment"))
		using (var file = environmentClass.CallStatic <AndroidJavaObject>("getDataDirectory")) {
			var and_path = file.Call<string>("getAbsolutePath");
			using (var versionClass = new AndroidJavaClass("android.os.Build$VERSION"))
			using (var statsFsClass = new AndroidJavaObject("android.os.StatFs", and_path)) {
			
				long availBlocks, blockSize;
			
				var sdkInt = versionClass.GetStatic<int>("SDK_INT");
				// Below API 18 only the int getters exist. Both paths store into longs before
				// multiplying, so the product does not overflow int.
				if (sdkInt < 18) {
					availBlocks = statsFsClass.Call<int>("getAvailableBlocks");
					blockSize = statsFsClass.Call<int>("getBlockSize");
				}
				else {
					availBlocks = statsFsClass.Call<long>("getAvailableBlocksLong");
					blockSize = statsFsClass.Call<long>("getBlockSizeLong");
				}
			
				var avail = availBlocks * blockSize;
				return avail;
			}
		}		
	}
    #endregion
}
