/*
 * These xUnit tests feed raw requests through the server's own HttpRequest parser and read back
 * what the response writes after the request bytes. Each test first writes or deletes the files it
 * reads in the working directory: inbox, sent items and contacts. It then checks fragments of the
 * HTML returned.
 */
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
			// Rewinding lets the parser read from the start; after parsing, the position is at the
			// end, so the response is appended.
			ms.Position = 0;
			HttpRequest req = new HttpRequest(ms);
			req.session = session;
			// With exec the request goes through MessagingService.Exec as the server routes it;
			// otherwise MessagingResponse answers directly.
			if (exec)
			{
				MessagingService s = new MessagingService();
				s.Request = req;
				s.Exec();
			}
			else new MessagingResponse(req).Send();
			// Only the bytes after the request are returned: with a 40-byte request, bytes 40 to
			// the end.
			return Encoding.UTF8.GetString(ms.ToArray(), b.Length, (int)ms.Length - b.Length);
		}

		static string get(string path)
		{
			return send("GET " + path + " HTTP/1.1\r\nHost: phone\r\n\r\n");
		}

		static string line(string number, string name, TimeSpan age, int read, string body)
		{
			// Builds one tab-separated line: number, name, UTC time age before now, read flag (0
			// marks unread), body.
			return number + "\t" + name + "\t" + (DateTime.UtcNow - age).ToString("yyyy-MM-dd HH:mm:ss") + "\t" + read + "\t" + body + "\n";
		}

		[Fact]
		public void ExecSendsToSignInThenToEvaluation()
		{
			string raw = "GET /messaging/?folder=sentitems HTTP/1.1\r\n\r\n";
			// With no session the answer redirects to /authent/, with the full path and query
			// percent-encoded as returnurl.
			Assert.Contains("302 Found\r\nLocation: /authent/?returnurl=%2Fmessaging%2F%3Ffolder%3Dsentitems\r\n", send(raw, null, true));
			Session admin = new Session();
			admin.user = new User();
			admin.user.IsAdmin = true;
			// An admin session is redirected to the /fs/ evaluation page with the same returnurl.
			Assert.Contains("302 Found\r\nLocation: /fs/?eval=1&returnurl=%2Fmessaging%2F%3Ffolder%3Dsentitems\r\n", send(raw, admin, true));
		}

		[Fact]
		public void ListsMessagesTenAPage()
		{
			string inbox = "";
			// Twelve messages are aged 19 days down to 8 days, so message 12 is the newest and the
			// only unread one.
			for (int i = 1; i <= 12; i++) inbox += line("+33" + i, "Ann", TimeSpan.FromDays(20 - i), i == 12 ? 0 : 1, "body" + i.ToString("00"));
			File.WriteAllText("inbox.txt", inbox);
			string page1 = get("/messaging/");
			Assert.Contains("Inbox (12 messages)", page1);
			// Newest first, ten per page: page 1 holds messages 12 down to 3, so message 2 moves
			// to page 2.
			Assert.True(page1.IndexOf("body12") < page1.IndexOf("body03"));
			Assert.DoesNotContain("body02", page1);
			Assert.Contains("<div class=\"unreadMsg\"><span class=\"msgDesc\">From :</span> Ann (+3312) - <a href=\"?page=newmessage&recipient=%2B3312&recipientName=Ann\">", page1);
			// Splitting on "unreadMsg" gives two pieces only when it occurs exactly once.
			Assert.Equal(2, page1.Split("unreadMsg").Length);
			Assert.Contains("<a href=\"?page=2\">2</a> - <a href=\"?page=2\">Next</a>", page1);
			string page2 = get("/messaging/?page=2");
			Assert.True(page2.IndexOf("body02") < page2.IndexOf("body01"));
			Assert.DoesNotContain("body03", page2);

			// When name equals number, only the number shows and the link has no recipientName.
			// AT&T checks HTML and URI encoding, and AT&T with no separate name gets no reply
			// link.
			File.WriteAllText("sentitems.txt", line("0611", "0611", TimeSpan.FromDays(1), 1, "sent body")
				+ line("AT&T", "AT&T", TimeSpan.FromDays(2), 1, "a") + line("AT&T", "Support", TimeSpan.FromDays(3), 1, "b"));
			string sent = get("/messaging/?folder=sentitems");
			Assert.Contains("Sent items (3 messages)", sent);
			Assert.Contains("Sent to :</span> 0611 - <a href=\"?page=newmessage&recipient=0611\">", sent);
			Assert.Contains("Sent to :</span> AT&amp;T<br/>", sent);
			Assert.Contains("Sent to :</span> Support (AT&amp;T) - <a href=\"?page=newmessage&recipient=AT%26T&recipientName=Support\">", sent);
			File.WriteAllText("inbox.txt", "");
			Assert.Contains("There is no message in the inbox.", get("/messaging/"));
		}

		[Fact]
		public void ShowsEachMessageAge()
		{
			// Ages of 10 s, 5 min, 3 h, 2 days and 10 days each hit a different wording.
			File.WriteAllText("inbox.txt", line("1", "A", TimeSpan.FromSeconds(10), 1, "a") + line("2", "B", TimeSpan.FromMinutes(5), 1, "b")
				+ line("3", "C", TimeSpan.FromHours(3), 1, "c") + line("4", "D", TimeSpan.FromDays(2), 1, "d") + line("5", "E", TimeSpan.FromDays(10), 1, "e"));
			string page = get("/messaging/");
			Assert.Contains("(a few seconds ago)", page);
			Assert.Contains("(5 minutes ago)", page);
			Assert.Contains("(3 hours ago)", page);
			Assert.Contains("(2 days ago)", page);
			Assert.Contains("(more than a week ago)", page);
		}

		[Fact]
		public void OffersContactsWithAMobileNumber()
		{
			// Carl has an empty mobile number and must not be listed; Ann's quotes check both
			// JavaScript and HTML escaping.
			File.WriteAllText("contacts.txt", "Ann \"Jr\"\t+3311\nBob\t0612\nCarl\t\n");
			// The query values prefill the form, URL-decoded and then HTML-encoded: "Tom+%26+Ann"
			// shows as "Tom &amp; Ann".
			string form = get("/messaging/?page=newmessage&recipient=%2B3399&recipientName=Tom+%26+Ann");
			Assert.Contains(".value='Ann \\u0022Jr\\u0022';\">Ann &quot;Jr&quot; (+3311)</a>", form);
			Assert.Contains(">Bob (0612)</a>", form);
			Assert.DoesNotContain("Carl", form);
			Assert.Contains("name=\"recipient\" value=\"+3399\"", form);
			Assert.Contains("name=\"recipientName\" value=\"Tom &amp; Ann\"", form);
		}

		static string post(string form)
		{
			// form.Length works as Content-Length only because the form is ASCII, one byte per
			// char.
			return send("POST /messaging/?page=newmessage HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + form.Length + "\r\n\r\n" + form);
		}

		[Fact]
		public void SendsAndSavesValidNumbersOnly()
		{
			File.WriteAllText("contacts.txt", "Ann\t+3311\n");
			File.Delete("sentitems.txt");
			// RequestDeliveryReport=chk asks for a delivery report, which the confirmation
			// mentions.
			string sent = post("recipient=%2B3311&recipientName=Ann&smsbody=Tom+%26+Ann&RequestDeliveryReport=chk");
			Assert.Contains("Message sent :</span><br/> Tom &amp; Ann<br/><br/>To : +3311<br/>A delivery report was requested.", sent);
			// The name from the form is not saved as is: saved[1] shows Zed stored as the number
			// +3311.
			post("recipient=%2B3311&recipientName=Zed&smsbody=Hi");
			string[] saved = File.ReadAllLines("sentitems.txt");
			Assert.Equal(2, saved.Length);
			Assert.StartsWith("+3311\tAnn\t", saved[0]);
			// The read flag is saved as 1 and the body is saved decoded, with "&" as is.
			Assert.EndsWith("\t1\tTom & Ann", saved[0]);
			Assert.StartsWith("+3311\t+3311\t", saved[1]);

			// "12&ab" is refused as a phone number and echoed HTML-encoded, and sent items keeps
			// its two lines.
			string refused = post("recipient=12%26ab&smsbody=Hi");
			Assert.Contains("Message not sent :</span><br/>Invalid phone number: 12&amp;ab", refused);
			Assert.Equal(2, File.ReadAllLines("sentitems.txt").Length);
		}
	}
}
