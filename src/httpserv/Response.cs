/*
 * Base for responses written straight to the request's stream. Subclasses implement Send.
 * SendResponseHeaders writes a 200 HTML header, and SendData writes text in the charset named by
 * encoding.
 */
using System.Text;

namespace httpserv
{
	abstract class Response
	{
		public enum ResponseType { HttpCode302 = 302, HttpCode404 = 404 };

		public HttpRequest request;
		public string encoding = "utf-8";
		public bool mustCloseConnection;

		public Response(HttpRequest req)
		{
			request = req;
		}

		public abstract bool Send();

		public void SendResponseHeaders()
		{
			SendData("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=" + encoding + "\r\nConnection: close\r\n\r\n");
		}

		public void SendData(string s)
		{
			byte[] data = Encoding.GetEncoding(encoding).GetBytes(s);
			request.stream.Write(data, 0, data.Length);
		}
	}
}
