using System;

using UnityEngine;

/// <summary>
/// Defines the interface that must be implemented by any class that 
/// can host controls
/// </summary>
public interface IDFControlHost
{
	/// <summary>
	/// Dynamically adds a control of type T
	/// </summary>
	T AddControl<T>() where T : dfControl;

	/// <summary>
	/// Dynamically adds a control of the specified type
	/// </summary>
	/// <param name="controlType">The type of control to add</param>
	dfControl AddControl(Type controlType);

	/// <summary>
	/// Dynamically adds a control as a child of this container
	/// </summary>
	/// <param name="child">The control to add</param>
	void AddControl(dfControl child);

	/// <summary>
	/// Instantiates the specified control and adds it to the controls collection
	/// </summary>
	dfControl AddPrefab(GameObject prefab);

}
