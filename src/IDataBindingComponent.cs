using UnityEngine;

public interface IDataBindingComponent
{

	/// <summary>
	/// Bind the component
	/// </summary>
	void Bind();

	/// <summary>
	/// Unbind the component
	/// </summary>
	void Unbind();

}
