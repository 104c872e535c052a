/*
 * Declares an empty public class with only a default constructor.
 */
namespace CydeNix
{
	public unsafe class SendToMailRecipient
	{
		public SendToMailRecipient()
		{
		}
	}
}
