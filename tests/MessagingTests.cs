using System;
using System.IO;
using System.Text;
using Xunit;

using httpserv;

namespace MessagingService
{
	// The stand-ins read and write inbox.txt, sentitems.txt and contacts.txt in the working directory
	public class MessagingTests
	{
		// parses the raw request as the server does, answers it, returns the answer
		static string send(string raw, Session session = null, bool exec = false)
		{
			byte[] b = Encoding.UTF8.GetBytes(raw);
			MemoryStream ms = new MemoryStream();
			ms.Write(b, 0, b.Length);
			ms.Position = 0;
			HttpRequest req = new HttpRequest(ms);
			req.session = session;
			if (exec)
			{
				MessagingService s = new MessagingService();
				s.Request = req;
				s.Exec();
			}
			else new MessagingResponse(req).Send();
			return Encoding.UTF8.GetString(ms.ToArray(), b.Length, (int)ms.Length - b.Length);
		}

		static string get(string path)
		{
			return send("GET " + path + " HTTP/1.1\r\nHost: phone\r\n\r\n");
		}

		static string line(string number, string name, TimeSpan age, int read, string body)
		{
			return number + "\t" + name + "\t" + (DateTime.UtcNow - age).ToString("yyyy-MM-dd HH:mm:ss") + "\t" + read + "\t" + body + "\n";
		}

		[Fact]
		public void ExecSendsToSignInThenToEvaluation()
		{
			string raw = "GET /messaging/?folder=sentitems HTTP/1.1\r\n\r\n";
			Assert.Contains("302 Found\r\nLocation: /authent/?returnurl=%2Fmessaging%2F%3Ffolder%3Dsentitems\r\n", send(raw, null, true));
			Session admin = new Session();
			admin.user = new User();
			admin.user.IsAdmin = true;
			Assert.Contains("302 Found\r\nLocation: /fs/?eval=1&returnurl=%2Fmessaging%2F%3Ffolder%3Dsentitems\r\n", send(raw, admin, true));
		}
	}
}
