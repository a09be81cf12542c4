/*
 * Routes messages of the form "id:data" to callbacks registered under numeric string ids, and runs
 * actions queued from any thread during Update. Instance creates its GameObject, named
 * BFPluginListener, on first use. Unity sends messages to an object by name, so that name is what
 * the permission flow's UnitySendMessage targets. RegisterCallback hands out an id, native code
 * echoes it back through HandleUnityMessage, and auto-unregistering callbacks are dropped before
 * their one call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BFPluginListener : MonoBehaviour
{
    private static BFPluginListener _instance;
    private static readonly Queue<Action> _unityThreadActions = new Queue<Action>();
    /// <summary>
    /// Static, so ids keep counting across instances: the first is "1", and ids are not handed out
    /// again within a run.
    /// </summary>
    private static int _nextId;

    private readonly Dictionary<string, Action<string>> _callbacks = new Dictionary<string, Action<string>>();
    private readonly HashSet<string> _autoUnregisterIds = new HashSet<string>();

    public static BFPluginListener Instance
    {
        get
        {
            // Unity's == also treats a destroyed object as null, so a listener that was destroyed
            // is replaced by a new GameObject.
            if (_instance == null)
            {
                _instance = new GameObject("BFPluginListener").AddComponent<BFPluginListener>();
            }
            return _instance;
        }
    }

    public string RegisterCallback(Action<string> callback, bool autoUnregister = false)
    {
        string id = (++_nextId).ToString();
        _callbacks[id] = callback;
        if (autoUnregister)
        {
            _autoUnregisterIds.Add(id);
        }
        return id;
    }

    public void UnregisterCallback(string id)
    {
        _callbacks.Remove(id);
        _autoUnregisterIds.Remove(id);
    }

    public void HandleUnityMessage(string message)
    {
        if (message == null) return;
        int colon = message.IndexOf(':');
        // Only the first colon splits: "3:a:b" gives id "3" and data "a:b", while "3" alone gives
        // data null.
        string id = colon < 0 ? message : message.Substring(0, colon);
        string data = colon < 0 ? null : message.Substring(colon + 1);
        Action<string> callback;
        // An id that is unknown or already unregistered is ignored without any error.
        if (!_callbacks.TryGetValue(id, out callback)) return;
        // Removal comes before the call, so the callback is gone even if it throws.
        if (_autoUnregisterIds.Contains(id))
        {
            UnregisterCallback(id);
        }
        callback(data);
    }

    public static void CallOnUnityThread(Action action)
    {
        lock (_unityThreadActions)
        {
            _unityThreadActions.Enqueue(action);
        }
    }

    private void Update()
    {
        while (true)
        {
            Action action;
            // The queue is locked only to dequeue, and the action runs outside the lock; an action
            // can therefore queue more, and those run in the same Update.
            lock (_unityThreadActions)
            {
                if (_unityThreadActions.Count == 0) return;
                action = _unityThreadActions.Dequeue();
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }
}
