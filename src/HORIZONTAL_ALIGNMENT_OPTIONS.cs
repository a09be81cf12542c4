/// <summary>
/// Three alignment values numbered zero to two: Top, Center, Bottom.
/// </summary>
public enum HORIZONTAL_ALIGNMENT_OPTIONS
{
	Top = 0,
	Center = 1,
	Bottom = 2
}
