/// <summary>
/// Event handler signature for gesture notifications
/// </summary>
public delegate void dfGestureEventHandler<T>(T gesture) where T : dfGestureBase;
