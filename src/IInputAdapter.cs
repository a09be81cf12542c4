using UnityEngine;

/// <summary>
/// Defines the source of keyboard, axis and mouse input
/// </summary>
public interface IInputAdapter
{
	bool GetKeyDown(KeyCode key);
	bool GetKeyUp(KeyCode key);
	float GetAxis(string axisName);
	Vector2 GetMousePosition();
	/// <summary>
	/// Button indices follow Unity's convention: 0 left, 1 right, 2 middle.
	/// </summary>
	bool GetMouseButton(int button);
	bool GetMouseButtonDown(int button);
	bool GetMouseButtonUp(int button);
}
