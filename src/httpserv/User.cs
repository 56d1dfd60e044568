/*
 * A signed-in user, whose only flag is IsAdmin.
 */
namespace httpserv
{
	class User
	{
		public bool IsAdmin;
	}
}
