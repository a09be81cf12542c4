using UnityEngine;

/// <summary>
/// The category string groups this delegate with the other drag events.
/// </summary>
[dfEventCategory("Drag and Drop")]
public delegate void DragEventHandler(dfControl control, dfDragEventArgs dragEvent);
