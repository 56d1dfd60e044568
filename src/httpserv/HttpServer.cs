/*
 * Runs the program by listening on TCP port 8080, or on the port given as the first argument. Each
 * accepted connection gets its own thread and answers one request, then closes. Paths starting
 * with /messaging/ go to MessagingService. Any other path is served as a file from www beside the
 * program, or answered with a 404.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using httpserv.Responses;

namespace httpserv
{
	class HttpServer
	{
		static void Main(string[] args)
		{
			int port = 8080;
			// int.Parse throws on a non-numeric argument, so the program ends before it listens.
			if (args.Length > 0) port = int.Parse(args[0]);
			TcpListener listener = new TcpListener(IPAddress.Any, port);
			listener.Start();
			Console.WriteLine("Listening on port " + port);
			while (true)
			{
				// each connection on its own thread: a browser opens idle connections
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => serve(client)).Start();
			}
		}

		// one request per connection, then it is closed
		static void serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					HttpRequest req = new HttpRequest(client.GetStream());
					if (req.sRequestedPath.StartsWith("/messaging/"))
					{
						MessagingService.MessagingService s = new MessagingService.MessagingService();
						s.Request = req;
						s.Exec();
					}
					else sendFile(req);
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}
		}

		// a file under www/ beside the program
		static void sendFile(HttpRequest req)
		{
			string path = req.sRequestedPath.Split('?')[0];
			// The query is cut off first, so "/a.css?v=2" maps to www/a.css; the leading slash is
			// trimmed because Path.Join only concatenates.
			string file = Path.Join(AppContext.BaseDirectory, "www", path.TrimStart('/'));
			if (path.Contains("..") || !File.Exists(file))
			{
				new ErrorResponse(req, Response.ResponseType.HttpCode404).Send();
				return;
			}
			// Only .css, .js and .png get a specific type; every other file is sent as
			// octet-stream.
			string type = "application/octet-stream";
			if (file.EndsWith(".css")) type = "text/css";
			else if (file.EndsWith(".js")) type = "text/javascript";
			else if (file.EndsWith(".png")) type = "image/png";
			byte[] data = File.ReadAllBytes(file);
			byte[] headers = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
			req.stream.Write(headers, 0, headers.Length);
			req.stream.Write(data, 0, data.Length);
		}
	}
}
