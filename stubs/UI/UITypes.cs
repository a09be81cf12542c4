// Stand-in for the UI toolkit: the types its delegates and interfaces name, with no members since nothing calls them.
using System;

public class dfControl : UnityEngine.MonoBehaviour { }
public class dfList<T> { }
public class dfRenderData { }
public class dfTouchInfo { }
public class dfGestureBase { }
public class dfFocusEventArgs { }
public class dfKeyEventArgs { }
public class dfMouseEventArgs { }
public class dfTouchEventArgs { }
public class dfDragEventArgs { }
public class dfTweenPlayableBase { }

[AttributeUsage(AttributeTargets.Delegate)]
public class dfEventCategoryAttribute : Attribute
{
    public dfEventCategoryAttribute(string category) { }
}
