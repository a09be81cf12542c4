using UnityEngine;

/// <summary>
/// Event delegate to report status changes in the tween instance
/// </summary>
[dfEventCategory("Animation Events")]
public delegate void TweenNotification(dfTweenPlayableBase sender);
