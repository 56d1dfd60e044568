namespace httpserv
{
	// made by the sign-in page /authent/, which is not in this repo
	class Session
	{
		/// <summary>
		/// MessagingService.Exec reads IsAdmin from this for any non-null session.
		/// </summary>
		public User user;
	}
}
