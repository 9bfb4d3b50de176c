/*
 * Pairs an UpdateStatus with an UpdateErrorType; the constructor stores both unchanged.
 */
namespace Melsatia.MySites
{
	public class UpdateStatusDetails
	{
		public UpdateStatus status;
		public UpdateErrorType error;

		public UpdateStatusDetails(UpdateStatus status, UpdateErrorType error)
		{
			this.status = status;
			this.error = error;
		}
	}
}
