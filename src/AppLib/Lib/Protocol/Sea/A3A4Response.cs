/*
 * The answer to one A3A4Protocol request: the whole received frame, from the start byte to the
 * CRC, or null when no matching frame came before the timeout.
 */
namespace AppLib.Lib.Protocol.Sea
{
	public class A3A4Response
	{
		public byte[] data;
	}
}
