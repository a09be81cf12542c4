/// <summary>
/// Implemented by any control that needs to render more than a single
/// quad primitive to the screen
/// </summary>
public interface IDFMultiRender
{

	/// <summary>
	/// Renders multiple sets of Vertices, UV's, colors, and triangle indices
	/// to the screen. This method is not normally called directly, as it is
	/// invoked by the framework by calling the <see cref="Render()"/> method.
	/// </summary>
	dfList<dfRenderData> RenderMultiple();

}
