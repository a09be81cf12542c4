/*
 * Forwards rate-app requests to a Java singleton. The static constructor binds its class once, and
 * each call fetches the shared instance and disposes that wrapper when the call is done.
 */
using UnityEngine;
using MiniJSON;

public class lorvozaRating
{
#region AndroidDefines    
    private static AndroidJavaClass _jc = null;
#endregion
    
    static lorvozaRating() {
#region AndroidInit
        _jc = new AndroidJavaClass("com.dalrivel.bfglib.lorvozaRating");
#endregion
    }
    
#region Methods  

    public static void mainMenuRateApp()
    {
	    using (AndroidJavaObject jo = _jc.CallStatic<AndroidJavaObject>("sharedInstance"))
	        jo.Call("mainMenuRateApp");
    }

    public static bool canShowMainMenuRateButton()
    {
	    using (AndroidJavaObject jo = _jc.CallStatic<AndroidJavaObject>("sharedInstance"))
	        return jo.Call<bool>("canShowMainMenuRateButton");
    }
#endregion
}
