using UnityEngine;

///////////////////////////////////////////////////////////////////////////////
// General
///////////////////////////////////////////////////////////////////////////////

/// <summary>
/// Event raised when a child control is added to a container
/// </summary>
[dfEventCategory("Child Controls")]
public delegate void ChildControlEventHandler(dfControl container, dfControl child);

/// <summary>
/// Standard event handler method for events that don't accept any parameters
/// </summary>
[dfEventCategory("General")]
public delegate void ControlCallbackHandler(dfControl control);

///////////////////////////////////////////////////////////////////////////////
// Focus events
///////////////////////////////////////////////////////////////////////////////

[dfEventCategory("Focus")]
public delegate void FocusEventHandler(dfControl control, dfFocusEventArgs args);

///////////////////////////////////////////////////////////////////////////////
// Keyboard events
///////////////////////////////////////////////////////////////////////////////

/// <summary>
/// Method signature for the KeyDown and KeyUp events
/// </summary>
[dfEventCategory("Keyboard Input")]
public delegate void KeyPressHandler(dfControl control, dfKeyEventArgs keyEvent);

///////////////////////////////////////////////////////////////////////////////
// Mouse events
///////////////////////////////////////////////////////////////////////////////

[dfEventCategory("Mouse Input")]
public delegate void MouseEventHandler(dfControl control, dfMouseEventArgs mouseEvent);

/// <summary>
/// This shares the Mouse Input category with mouse events, but its second argument carries touch
/// data.
/// </summary>
[dfEventCategory("Mouse Input")]
public delegate void ControlMultiTouchEventHandler(dfControl control, dfTouchEventArgs touchData);

///////////////////////////////////////////////////////////////////////////////
// Event handler method signatures
///////////////////////////////////////////////////////////////////////////////

/// <summary>
/// Event handler signature for events raised when certain properties
/// are modified on the control.
/// </summary>
[dfEventCategory("Properties")]
public delegate void PropertyChangedEventHandler<T>(dfControl control, T value);

/// <summary>
/// Event handler signature for events raised when a value is changed
/// </summary>
[dfEventCategory("Properties")]
public delegate void ValueChangedEventHandler<T>(object sender, T value);
