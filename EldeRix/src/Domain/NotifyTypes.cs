/*
 * Lists three kinds of change: added, deleted or changed.
 */
namespace EldeRix.Domain
{
	public enum NotifyTypes
	{
		Added,

		Deleted,

		Changed
	}
}
