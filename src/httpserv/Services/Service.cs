/*
 * Base for request handlers: Request must be set before Exec.
 */
namespace httpserv.Services
{
	abstract class Service
	{
		public HttpRequest Request;

		public abstract bool Exec();

		protected bool sendResponse(Response r)
		{
			return r.Send();
		}
	}
}
