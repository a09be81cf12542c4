// Stand-in for the phone's Rave sign-in SDK: a guest session only, no accounts exist.
using System;
using UnityEngine;

namespace co.ravesocial.sdk.core
{
    public class RaveUser
    {
        private readonly string _id = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Always true in this stub, while Rave reports whether the signed-in user is a guest.
        /// </summary>
        public bool isGuest() => true;
        public string getDisplayName() => "Guest" + _id.Substring(0, 6);
        public string getRealName() => null;
        public string getUsername() => null;
        public string getEmail() => null;
        public string getRaveId() => _id;
        public string getFacebookId() => null;
        public string getTwitterId() => null;
        public string getGooglePlusId() => null;
        public string getThirdPartyId() => null;
        public string getPictureURL() => null;
    }

    public class RaveUsers
    {
        private static readonly RaveUser _guest = new RaveUser();
        private static readonly string _token = "guest-" + Guid.NewGuid().ToString("N");

        // Stand-in only: when set, fetchIdentities fails with this message and no list.
        public static string IdentitiesError;

        public static RaveUser getCurrent() => _guest;

        public static void fetchAccessToken(AndroidJavaProxy listener)
        {
            listener.Invoke("onComplete", new object[] { _token, null });
        }

        public static void fetchIdentities(AndroidJavaProxy listener)
        {
            if (IdentitiesError != null)
            {
                listener.Invoke("onComplete", new object[] { null, new Exception(IdentitiesError) });
                return;
            }
            var ids = new java.util.ArrayList();
            ids.add(_guest.getRaveId());
            listener.Invoke("onComplete", new object[] { ids, null });
        }
    }
}

namespace co.ravesocial.pellarascenepack.ui.scene.impl
{
    public abstract class RaveScene
    {
        private AndroidJavaProxy _listener;

        public void setSceneCompleteListener(AndroidJavaProxy listener) => _listener = listener;

        // The player closes the scene at once; the login status is reported after it.
        public void show()
        {
            _listener?.Invoke("onSceneComplete", new object[] { null, null, null });
            com.dalrivel.bfglib.bfgreporting.lorvozaRave.sharedInstance().LoginStatusChanged();
        }
    }

    public class RaveLoginScene : RaveScene
    {
        public RaveLoginScene(object activity) { }
    }

    public class RaveAccountInfoScene : RaveScene
    {
        public RaveAccountInfoScene(object activity) { }
    }
}

namespace com.dalrivel.bfglib.bfgreporting
{
    using co.ravesocial.sdk.core;

    public class lorvozaRave
    {
        private static readonly lorvozaRave _shared = new lorvozaRave();
        private AndroidJavaProxy _loginListener;

        public static lorvozaRave sharedInstance() => _shared;
        public static string currentRaveDisplayName() => RaveUsers.getCurrent().getDisplayName();

        public void setupLoginStatusCallbackWithExternalCallback(AndroidJavaProxy listener)
        {
            _loginListener = listener;
            LoginStatusChanged();
        }

        internal void LoginStatusChanged() => _loginListener?.Invoke("onLoginStatusChanged", new object[] { null, null });

        public bool isRaveInitialized() => _loginListener != null;
        public bool isCurrentGuest() => true;
        public string currentRaveId() => RaveUsers.getCurrent().getRaveId();
        public string getCurrentAuthenticatedPlugin() => null;
    }
}
