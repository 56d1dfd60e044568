namespace Util
{
	class Settings
	{
		// The evaluation is activated on the /fs/ page, which is not in this repo
		public static bool isEvalActivated()
		{
			// Always false, so MessagingService.Exec always redirects admins to /fs/?eval=1.
			return false;
		}
	}
}
