// Stand-in for the phone's com.zalvilia.hammer.PermissionManager: the device user grants all but the Refused set.
using System.Collections.Generic;
using System.Linq;
using com.unity3d.player;

namespace com.zalvilia.hammer
{
    public class PermissionManager
    {
        // Stand-in only: permissions the device user refuses, and those granted so far.
        public static readonly HashSet<string> Refused = new HashSet<string>();
        public static readonly HashSet<string> Granted = new HashSet<string>();

        public static bool canRequestPermissions() => android.os.Build.VERSION.SDK_INT >= 23;

        public static bool hasPermission(string permission) => Granted.Contains(permission);

        public static void requestPermissions(string[] permissions, string grantedCallbackId, string deniedCallbackId)
        {
            var asked = permissions ?? new string[0];
            Granted.UnionWith(asked.Where(p => !Refused.Contains(p)));
            string id = asked.Any(Refused.Contains) ? deniedCallbackId : grantedCallbackId;
            if (id != null)
            {
                UnityPlayer.UnitySendMessage("BFPluginListener", "HandleUnityMessage", id);
            }
        }
    }
}
