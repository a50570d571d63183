/*
 * Names the two channel kinds for a transmitter: GPRS or CSD.
 */
namespace EldeRix.Domain.Transmitters
{
	public enum TransmitterChannelTypes
	{
		GPRS,

		CSD
	}
}
