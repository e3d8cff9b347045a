/*
 * Carries the Sent and Total progress counts as plain settable values, with no check between them.
 */
namespace EASendMail
{
	public sealed class ProgressEventArgs : IProgressInfo
	{
		private int sent;
		private int total;

		public int Sent
		{
			get
			{
				return sent;
			}
			set
			{
				this.sent = value;
			}
		}

		public int Total
		{
			get
			{
				return total;
			}
			set
			{
				this.total = value;
			}
		}
	}
}
