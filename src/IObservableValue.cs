using UnityEngine;


/// <summary>
/// Defines an interface for objects implementing an individually-observable
/// value. The container is allowed to track changes to the value, and relay
/// those changes to data-bound components.
/// </summary>
public interface IObservableValue
{

	/// <summary>
	/// Gets the value of the underlying object or field
	/// </summary>
	object Value { get; }

	/// <summary>
	/// Returns TRUE if the underlying value has changed
	/// </summary>
	bool HasChanged { get; }

}
