/*
 * Calls static methods on a Java permission manager class through AndroidJavaClass to check and
 * request Android permissions. RequestPermission registers the grant and deny handlers with
 * BFPluginListener, passes their ids to Java, and keeps those ids in two static fields. The next
 * request clears the fields, and so does whichever handler runs. Permission enum values become
 * Java permission strings by name.
 */
using UnityEngine;
using System;

namespace UnityAndroidPermission
{
	public class UniAndroidPermission
	{
		/// <summary>
		/// パーミッション処理を行うアクティビティ、JavaクラスのパッケージクラスPath
		/// </summary>
		private const string PackageClassName = "com.zalvilia.hammer.PermissionManager";

		/// <summary>
		/// 許可時実行コールバックID
		/// </summary> 
		private static string _grantedCallbackID;

		/// <summary>
		/// 拒否時実行コールバックID
		/// </summary>
		private static string _deniedCallbackID;
	
		/// <summary>
		/// JavaクラスのAndroidJavaClassインスタンスへの参照を保持する
		/// </summary>
		AndroidJavaClass permissionManager;

		/// <summary>
		/// UniAndroidPermissionのコンストラクタ
		/// </summary>
		public UniAndroidPermission()
		{
			/* 何もしない */
		}

		/// <summary>
		/// RequestPermission calls this first and returns before registering anything when it is
		/// false, so neither handler runs.
		/// </summary>
		public static bool CanRequestPermissions()
		{
			using (var manager = new AndroidJavaClass(PackageClassName))
				return manager.CallStatic<bool>("canRequestPermissions");
		}

		/// <summary>
		/// パーミッションに許可がおりているか確認する
		/// </summary>
		/// <returns>The granted.</returns>
		public static bool IsPermitted(AndroidPermission permission)
		{
			using (var manager = new AndroidJavaClass(PackageClassName))
				return manager.CallStatic<bool>("hasPermission", ConvertPermission(permission));
		}
	
		/// <summary>
		/// パーミッションを要求する
		/// </summary>
		/// <param name="permissions">要求するパーミッション</param>
		/// <param name="onGranted">パーミッションへのアクセスが許可された場合に実行するメソッド</param>
		/// <param name="onDenied">パーミッションへのアクセスが拒否された場合に実行するメソッド</param>
		public static void RequestPermission(AndroidPermission[] permissions, Action<AndroidPermission[]> onGranted = null, Action<AndroidPermission[]> onDenied = null)
		{
			if (!UniAndroidPermission.CanRequestPermissions())
			{
				Debug.LogWarning("UniAndroidPermission: requesting permission while not permitted. aborting...");
				return;
			}
			// Drop the id an earlier request left unused, so an omitted callback goes as a null id.
			PermissionRequestComplete();

			if (onGranted != null)
			{
				// Each handler unregisters the other before it invokes its action, so at most one
				// of the pair runs. It then clears both ids.
				_grantedCallbackID = BFPluginListener.Instance.RegisterCallback((data) =>
				{
					// So that onDenied does not get called after onGranted
					if (_deniedCallbackID != null)
					{
						BFPluginListener.Instance.UnregisterCallback(_deniedCallbackID);
					}
					
					onGranted.Invoke(permissions);
					PermissionRequestComplete();
				}, true);
			}
		
			// When onDenied is null, the deny id stays null after the reset above, so Java
			// receives a null id.
			if (onDenied != null)
			{
				_deniedCallbackID = BFPluginListener.Instance.RegisterCallback((data) =>
				{
					if (_grantedCallbackID != null)
					{
						BFPluginListener.Instance.UnregisterCallback(_grantedCallbackID);
					}

					onDenied.Invoke(permissions);
					PermissionRequestComplete();
				}, true);
			}

			// Java receives the converted names and both ids. Either id is null when its handler
			// was omitted.
			using (var manager = new AndroidJavaClass(PackageClassName))
				manager.CallStatic("requestPermissions", ConvertPermissions(permissions), _grantedCallbackID, _deniedCallbackID);
		}

		/// <summary>
		/// Null gives null. Otherwise the output has one string per entry, in the same order.
		/// </summary>
		private static string[] ConvertPermissions(AndroidPermission[] permissions)
		{
			if (permissions == null)
			{
				return null;
			}

			string[] arr = new string[permissions.Length];
			for (int i = 0; i < permissions.Length; i++)
			{
				arr[i] = ConvertPermission(permissions[i]);
			}
			return arr;
		}
		
		/// <summary>
		/// The enum's ToString gives the member name, so a value named CAMERA yields
		/// "android.permission.CAMERA".
		/// </summary>
		private static string ConvertPermission(AndroidPermission permission)
		{
			return "android.permission." + permission;
		}

		static void PermissionRequestComplete()
		{
			_deniedCallbackID = null;
			_grantedCallbackID = null;
		}
	}
}
