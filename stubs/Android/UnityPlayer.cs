// Stand-in for the phone's com.unity3d.player.UnityPlayer and its activity: dialogs print, messages go to the scene.
using System;
using UnityEngine;

namespace com.unity3d.player
{
    public class UnityPlayer
    {
        public static readonly UnityPlayerActivity currentActivity = new UnityPlayerActivity();

        public static void UnitySendMessage(string obj, string method, string message) => GameObject.Find(obj)?.SendMessage(method, message);
    }

    public class UnityPlayerActivity
    {
        private string _objectName, _methodName;
        private string[] _ids;

        // Stand-in only: the text of the dialog on screen, null when none.
        public string Dialog { get; private set; }

        public void runOnUiThread(AndroidJavaRunnable runnable) => runnable();

        public void showAlert(string title, string message, string buttonText, string objectName, string methodName, string callbackId)
            => Show(title + ": " + message + " [" + buttonText + "]", objectName, methodName, callbackId);

        public void show2ButtonAlert(string title, string message, string button1, string button2, string objectName, string methodName, string id1, string id2)
            => Show(title + ": " + message + " [" + button1 + "] [" + button2 + "]", objectName, methodName, id1, id2);

        private void Show(string text, string objectName, string methodName, params string[] ids)
        {
            Console.WriteLine("Alert: " + text);
            Dialog = text;
            _objectName = objectName;
            _methodName = methodName;
            _ids = ids;
        }

        // Stand-in only: the user presses button index (0 or 1) of the dialog on screen.
        public void PressButton(int index)
        {
            if (Dialog == null)
            {
                throw new InvalidOperationException("No dialog is shown");
            }
            Dialog = null;
            UnityPlayer.UnitySendMessage(_objectName, _methodName, _ids[index]);
        }
    }
}
