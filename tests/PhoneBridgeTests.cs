/*
 * Drives the bridge between the game and the phone side: messages routed by callback id to the
 * BFPluginListener object, work queued from other threads, native alerts, uptime, disk and memory
 * figures, guest social-login answers, the rate button and runtime permissions. Phone-side state
 * is static (SDK level, permission sets, the rating flag), so Dispose resets it and destroys the
 * listener object for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using co.ravesocial.sdk.core;
using com.dalrivel.bfglib.bfgreporting;
using com.unity3d.player;
using com.zalvilia.hammer;
using UnityAndroidPermission;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Sdk = android.os.Build.VERSION;

public class PhoneBridgeTests : IDisposable
{
    static UnityPlayerActivity Activity => UnityPlayer.currentActivity;

    // The callback ids the phone's dialog on screen sends back.
    static string[] AlertIds => (string[])typeof(UnityPlayerActivity).GetField("_ids", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Activity);

    /// <summary>
    /// Delivers a message as the phone side does; a message is a callback id, optionally followed
    /// by ':' and data.
    /// </summary>
    static void Send(string message) => UnityPlayer.UnitySendMessage("BFPluginListener", "HandleUnityMessage", message);

    public void Dispose()
    {
        Sdk.SDK_INT = 28;
        PermissionManager.Refused.Clear();
        PermissionManager.Granted.Clear();
        com.dalrivel.bfglib.lorvozaRating.sharedInstance().SentToStore = false;
        Object.Destroy(GameObject.Find("BFPluginListener"));
    }

    [Fact]
    public void MessagesRunTheirIdsCallback()
    {
        var got = new List<string>();
        var listener = BFPluginListener.Instance;
        // once is flagged true and runs only for its first message; data is everything after the
        // first ':', so "b:c" arrives whole, a bare id gives null data, and an unknown id is
        // ignored.
        string once = listener.RegisterCallback(d => got.Add("once " + (d ?? "null")), true);
        string kept = listener.RegisterCallback(d => got.Add("kept " + (d ?? "null")));
        foreach (var m in new[] { once + ":a", once, kept, kept + ":b:c", "unknown:x" })
        {
            Send(m);
        }
        Assert.Equal(new[] { "once a", "kept null", "kept b:c" }, got);
    }

    [Fact]
    public void ActionQueuedFromAnotherThreadRunsOnNextFrame()
    {
        var ran = new List<int>();
        // Created here so the listener exists before the worker queues to it.
        _ = BFPluginListener.Instance;
        var worker = new Thread(() => BFPluginListener.CallOnUnityThread(() => ran.Add(Thread.CurrentThread.ManagedThreadId)));
        worker.Start();
        worker.Join();
        // The action does not run on the worker; it runs on this thread during a frame, and two
        // frames are run so the test does not depend on which one drains the queue.
        Assert.Empty(ran);
        Engine.RunFrame();
        Engine.RunFrame();
        Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId }, ran);
    }

    [Fact]
    public void AlertButtonRunsCallbackOnce()
    {
        int runs = 0;
        BFNativeAppUtility.ShowNativeAlert("Title", "Text", "OK", () => runs++);
        Assert.Equal("Title: Text [OK]", Activity.Dialog);
        // The alert's callback id is read from the activity; pressing and sending it back must run
        // the callback exactly once.
        string id = AlertIds[0];
        Activity.PressButton(0);
        Send(id);
        Assert.Equal(1, runs);
    }

    [Fact]
    public void TwoButtonAlertRunsOnlyThePressedButton()
    {
        for (int press = 0; press < 2; press++)
        {
            var runs = new int[2];
            BFNativeAppUtility.Show2ButtonNativeAlert("T", "M", "Yes", () => runs[0]++, "No", () => runs[1]++);
            Assert.Equal("T: M [Yes] [No]", Activity.Dialog);
            var ids = AlertIds;
            Activity.PressButton(press);
            // Both ids are sent after a single press, yet only the pressed button's callback may
            // count: press 0 gives {1, 0}, press 1 gives {0, 1}.
            Send(ids[0]);
            Send(ids[1]);
            Assert.Equal(press == 0 ? new[] { 1, 0 } : new[] { 0, 1 }, runs);
        }
    }

    /// <summary>
    /// The first field of /proc/uptime is seconds since boot: 1234.56 becomes 1234560 ms.
    /// </summary>
    static long UptimeMs() => (long)(double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture) * 1000);

    [Fact]
    public void UptimeAgreesWithMachine()
    {
        long before = UptimeMs(), got = BFNativeAppUtility.GetSystemUptimeMilliseconds(), after = UptimeMs();
        Assert.InRange(got, before, after);
    }

    static long FreeBytes()
    {
        // df prints a header line, then the free bytes of the filesystem holding
        // persistentDataPath, hence lines[1].
        var df = Process.Start(new ProcessStartInfo("df", "-B1 --output=avail \"" + Application.persistentDataPath + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
        string[] lines = df.StandardOutput.ReadToEnd().Split('\n');
        df.WaitForExit();
        return long.Parse(lines[1].Trim());
    }

    // Others write to the disk meanwhile: allow 1% around the figures read before and after.
    [Theory, InlineData(28), InlineData(17)]
    public void FreeDiskSpaceAgreesWithDisk(int sdk)
    {
        // Both SDK levels must give the same figure.
        Sdk.SDK_INT = sdk;
        long before = FreeBytes(), got = BFNativeAppUtility.GetFreeDiskSpace(), after = FreeBytes();
        // Dividing first keeps the long arithmetic from overflowing: 50,000,000,123 bytes gives a
        // low bound of 500,000,001 * 99 = 49,500,000,099.
        Assert.InRange(got, Math.Min(before, after) / 100 * 99, Math.Max(before, after) / 100 * 101);
    }

    [Fact]
    public void MemoryFiguresComeFromMonoAndOsGivesZero()
    {
        int used = BFNativeAppUtility.GetMonoHeapUsedSize(), reserved = BFNativeAppUtility.GetMonoHeapReservedSize();
        Assert.InRange(used, 1, reserved);
        Assert.Equal(new[] { 0L, 0L }, new[] { BFNativeAppUtility.GetUsedOSMemory(), BFNativeAppUtility.GetFreeOSMemory() });
    }

    [Fact]
    public void LoginHandlerAndScenesCallBack()
    {
        int logins = 0, signIn = 0, account = 0;
        // Initialize calls the login handler at once, and the two scenes together bring it to
        // three calls.
        RaveSocial.Initialize(() => logins++);
        Assert.Equal(1, logins);
        Assert.True(RaveSocial.IsLoggedIn());
        RaveSocial.ShowLoginScene(() => signIn++);
        RaveSocial.ShowAccountInfoScreen(() => account++);
        Assert.Equal(new[] { 3, 1, 1 }, new[] { logins, signIn, account });
    }

    [Fact]
    public void GuestAnswersAgreeWithService()
    {
        var guest = RaveUsers.getCurrent();
        var user = RaveSocial.GetUser();
        Assert.True(user.isGuest && RaveSocial.IsAnonymous());
        Assert.Equal(new[] { guest.getRaveId(), guest.getDisplayName() }, new[] { user.raveId, user.displayName });
        Assert.Equal(new[] { guest.getRaveId(), guest.getDisplayName() }, new[] { RaveSocial.GetCurrentRaveId(), RaveSocial.GetCurrentRaveDisplayName() });
        string token = null;
        string[] ids = null;
        RaveSocial.GetUserAccessToken(t => token = t);
        // The token must be the service's private static _token, read through reflection.
        Assert.Equal(typeof(RaveUsers).GetField("_token", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), token);
        RaveSocial.FetchAllIdentities(i => ids = i);
        Assert.Equal(new[] { guest.getRaveId() }, ids);
        // With an identities error the answer is one empty string, not the guest id; the error is
        // cleared before asserting so it cannot outlive this test.
        RaveUsers.IdentitiesError = "offline";
        RaveSocial.FetchAllIdentities(i => ids = i);
        RaveUsers.IdentitiesError = null;
        Assert.Equal(new[] { "" }, ids);
        Assert.Equal(lorvozaRave.sharedInstance().getCurrentAuthenticatedPlugin(), RaveSocial.GetCurrentAuthenticatedPlugin());
        var answers = new List<object>();
        RaveSocial.CheckReadinessOfProvider("Facebook", r => answers.Add(r));
        RaveSocial.FetchAllExternalContacts(0, u => answers.Add(u.Length));
        RaveSocial.FetchExternalContactsFromProvider("Facebook", 0, u => answers.Add(u.Length));
        RaveSocial.FetchAllContactsUsingThisApplication(c => answers.Add(c.Length));
        // Provider readiness answers false and each contact fetch answers an empty array, recorded
        // in call order.
        Assert.Equal(new object[] { false, 0, 0, 0 }, answers);
    }

    [Fact]
    public void RateButtonShowsUntilSentToStore()
    {
        // Once mainMenuRateApp sends the player to the store the button is withdrawn; Dispose
        // clears the sent flag.
        Assert.True(lorvozaRating.canShowMainMenuRateButton());
        lorvozaRating.mainMenuRateApp();
        Assert.False(lorvozaRating.canShowMainMenuRateButton());
    }

    [Fact]
    public void NoPermissionRequestsBelowSdk23()
    {
        // Below level 23 nothing can be requested: neither callback runs and IsPermitted stays
        // false.
        Sdk.SDK_INT = 22;
        int calls = 0;
        Assert.False(UniAndroidPermission.CanRequestPermissions());
        UniAndroidPermission.RequestPermission(new[] { AndroidPermission.CAMERA }, p => calls++, p => calls++);
        Assert.Equal(0, calls);
        Assert.False(UniAndroidPermission.IsPermitted(AndroidPermission.CAMERA));
    }

    [Fact]
    public void PermissionRequestRunsOnlyTheAnswersCallback()
    {
        // RECORD_AUDIO is refused and CAMERA granted; the last two calls supply only the callback
        // for the other outcome, so they add nothing.
        PermissionManager.Refused.Add("android.permission.RECORD_AUDIO");
        var calls = new List<string>();
        Action<AndroidPermission[]> granted = p => calls.Add("granted " + p[0]), denied = p => calls.Add("denied " + p[0]);
        AndroidPermission[] cam = { AndroidPermission.CAMERA }, mic = { AndroidPermission.RECORD_AUDIO };
        Assert.False(UniAndroidPermission.IsPermitted(AndroidPermission.CAMERA));
        UniAndroidPermission.RequestPermission(cam, granted, denied);
        Assert.True(UniAndroidPermission.IsPermitted(AndroidPermission.CAMERA));
        UniAndroidPermission.RequestPermission(mic, granted, denied);
        Assert.False(UniAndroidPermission.IsPermitted(AndroidPermission.RECORD_AUDIO));
        UniAndroidPermission.RequestPermission(cam, onDenied: denied);
        UniAndroidPermission.RequestPermission(mic, granted);
        Assert.Equal(new[] { "granted CAMERA", "denied RECORD_AUDIO" }, calls);
    }
}
