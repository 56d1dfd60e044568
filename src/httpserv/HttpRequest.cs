/*
 * Parses one HTTP request from a stream and merges its query-string and form parameters into
 * AllParams. It reads the request line, then headers up to the blank line, then exactly
 * Content-Length body bytes. Reading goes byte by byte, so nothing after the body is taken from
 * the stream.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;

namespace httpserv
{
	class HttpRequest
	{
		public Stream stream;
		public string sRequestedPath;
		public int ContentLength;
		public string SUserAgent;
		public string UaPixels;
		public NameValueCollection AllParams;
		public Session session;

		// reads the request line, the headers and the body from the connection
		public HttpRequest(Stream s)
		{
			stream = s;
			// The path is the second space-separated token, so "GET /a?b=1 HTTP/1.1" gives
			// "/a?b=1", query string included.
			sRequestedPath = readLine().Split(' ')[1];
			NameValueCollection headers = new NameValueCollection();
			string line;
			while ((line = readLine()) != "")
			{
				int i = line.IndexOf(':');
				headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
			}
			SUserAgent = headers["User-Agent"];
			UaPixels = headers["UA-pixels"];
			// With no Content-Length the body is empty; ReadExactly throws if the connection ends
			// before that many bytes arrive.
			ContentLength = int.Parse(headers["Content-Length"] ?? "0");
			byte[] body = new byte[ContentLength];
			stream.ReadExactly(body);

			// query string, then the form body over it
			int q = sRequestedPath.IndexOf('?');
			AllParams = HttpUtility.ParseQueryString(q < 0 ? "" : sRequestedPath.Substring(q + 1));
			NameValueCollection form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
			// The indexer replaces the value, so a form field overrides a query field of the same
			// name: "?page=1" with body "page=2" leaves page=2.
			foreach (string name in form) AllParams[name] = form[name];
		}

		private string readLine()
		{
			StringBuilder sb = new StringBuilder();
			int c;
			while ((c = stream.ReadByte()) != '\n')
			{
				if (c == -1) throw new IOException("Connection closed");
				if (c != '\r') sb.Append((char)c);
			}
			return sb.ToString();
		}
	}
}
