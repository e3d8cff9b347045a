/*
 * Carries one status string, settable and returned unchanged.
 */
namespace EASendMail
{
	public sealed class StatusEventArgs : IStatusInfo
	{
		private string status;

		public string Status
		{
			get
			{
				return status;
			}
			set
			{
				this.status = value;
			}
		}
	}
}
