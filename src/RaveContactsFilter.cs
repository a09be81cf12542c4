/// <summary>
/// Contact filter values: include all, only app users, or exclude them.
/// </summary>
public enum RaveContactsFilter
{
	RaveContactsFilterIncludeAll = 0,
	RaveContactsFilterIncludeOnlyUsingApp = 1,
	RaveContactsFilterExcludeUsingApp = 2
}
