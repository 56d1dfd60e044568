/*
 * Writes a status line and headers with no body. Type 302 says "Found" and any other type says
 * "Not Found". Location is added only when newLocation is set.
 */
namespace httpserv.Responses
{
	class ErrorResponse : Response
	{
		public string newLocation;
		Response.ResponseType type;

		public ErrorResponse(HttpRequest req, Response.ResponseType type) : base(req)
		{
			this.type = type;
		}

		public override bool Send()
		{
			string s = "HTTP/1.1 " + (int)type + (type == Response.ResponseType.HttpCode302 ? " Found" : " Not Found") + "\r\n";
			if (newLocation != null) s += "Location: " + newLocation + "\r\n";
			SendData(s + "Content-Length: 0\r\nConnection: close\r\n\r\n");
			return true;
		}
	}
}
