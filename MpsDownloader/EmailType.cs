/*
 * Lists the mail server kinds accepted as the first command-line argument.
 */
namespace MpsDownloader
{
	public enum EmailType
	{
		Imap,
		Pop3,
		Exchange
	}
}
