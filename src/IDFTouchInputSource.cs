using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Defines a prototype class for touch handling implementations
/// </summary>
public interface IDFTouchInputSource
{

	int TouchCount { get; }
	/// <summary>
	/// Valid indices run from 0 to TouchCount minus one.
	/// </summary>
	dfTouchInfo GetTouch(int index);
	IList<dfTouchInfo> Touches { get; }
	void Update();

}
