/*
 * Extends IProtocol with one settable keep-alive timeout, stored as an int.
 */
namespace EldeRix.Protocols.Surgard
{
	public interface ISurgardProtocol : IProtocol
	{
		int KeepAliveTimeout
		{
			get;
			set;
		}
	}
}
