/*
 * Serves a web page, for admin users only, that lists SMS messages and sends new ones on a Windows
 * Mobile device. MessagingService.Exec redirects to the authentication page when there is no admin
 * session, and to /fs/ when Settings.isEvalActivated returns false; otherwise it sends a
 * MessagingResponse. MessagingResponse.Send writes the headers, page head, title and submenu, then
 * picks one action from the request parameters: send a message when smsbody is present, show the
 * new-message form when page=newmessage, or list one page of inbox or sent messages. The message
 * lists come from a native library that returns an array of record pointers, and that array must
 * be freed after reading.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;

using httpserv;
using httpserv.Responses;

using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsMobile.PocketOutlook.MessageInterception;
using Util;

namespace MessagingService
{
	class MessagingService : httpserv.Services.Service
	{
		public MessagingService() : base() { }

		public override bool Exec()
		{
			// 1. Check user authorization
			bool isAllowed = false;
			Session session = Request.session;
			// A request without a session is refused here, as is any user who is not an admin.
			if (session != null && session.user.IsAdmin) isAllowed = true;
			if (!isAllowed)
			{
				ErrorResponse r = new ErrorResponse(Request, Response.ResponseType.HttpCode302);
				// The requested path goes URI-encoded into returnurl, so the authentication page
				// can send the user back after login.
				r.newLocation = "/authent/?returnurl=" + HtmlPage.UriDataEncode(Request.sRequestedPath);
				// A request that carried a body gets its connection marked to close after the
				// redirect; one without a body does not.
				if(Request.ContentLength!=0) r.mustCloseConnection = true;
				return sendResponse(r);
			}

			// 2. Check evaluation mode
			if (!Settings.isEvalActivated())
			{
				ErrorResponse r = new ErrorResponse(Request, Response.ResponseType.HttpCode302);
				// Same redirect pattern as above, with eval=1 added for the target page.
				r.newLocation = "/fs/?eval=1&returnurl=" + HtmlPage.UriDataEncode(Request.sRequestedPath);
				if (Request.ContentLength != 0) r.mustCloseConnection = true;
				return sendResponse(r);
			}

			// 3. Build response
			MessagingResponse r2 = new MessagingResponse(Request);
			// Exec returns true once the page is sent, whatever sendResponse returned.
			sendResponse(r2);

			return true;
		}
	}




	class MessagingResponse : Response
	{
		/// <summary>
		/// These numeric values are passed to readMessages to choose the folder.
		/// </summary>
		public enum MessagingFolders { INBOX=1, SENTITEMS=2 };

		/// <summary>
		/// As used in displayMessages, this yields a pointer to an array of countmessages record
		/// pointers, starting at startIndex and holding at most maxmessages entries, and it sets
		/// totalRows to the folder's total.
		/// </summary>
		[DllImport("MSGUtil.dll")]
		public static extern bool readMessages(MessagingFolders folder, out IntPtr messages, int startIndex, int maxmessages, ref int countmessages, ref int totalRows);
		/// <summary>
		/// Releases the array from readMessages, given the count that was read, after every record
		/// in it has been copied out.
		/// </summary>
		[DllImport("MSGUtil.dll")]
		public static extern bool freeSMSMessageTab(ref IntPtr messages, int nbMessages);
		[DllImport("MSGUtil.dll")]
		public static extern bool saveSentSMS(string messageBody, string dest, string destName);

		/// <summary>
		/// The sequential layout must match the native record: three string pointers, eight shorts
		/// in SYSTEMTIME order, then the read flag. Reordering the fields breaks PtrToStructure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SMSMessage
		{
			public IntPtr sender;
			public IntPtr senderName;
			public IntPtr subject;
			public DateTime dateReceived
			{ get { 
				// Builds a DateTime from the native fields, then shifts it by the current UTC
				// offset. For UTC+2, UtcNow minus Now is -2h, so a stored 10:00 becomes 12:00. The
				// shift uses today's offset, not the offset at the message's date.
				DateTime d = new DateTime(wYear,wMonth,wDay,wHour,wMinute,wSecond);
				// Convert from UTC to local
				TimeSpan tsTimeZoneSpan = DateTime.UtcNow - DateTime.Now;
				return d - tsTimeZoneSpan;
			} }
			/// <summary>
			/// wDayOfWeek and wMilliseconds are read by nothing. They only keep the field offsets
			/// in line with the native record.
			/// </summary>
			short wYear, wMonth, wDayOfWeek, wDay;
			short wHour, wMinute, wSecond, wMilliseconds;
			public bool read;
		}

		/// <summary>
		/// When set, htmlImage draws images through the AlphaImageLoader filter instead of an img
		/// tag.
		/// </summary>
		bool isDesktopIE6;

		List<HtmlPage.MenuItem> menu = new List<HtmlPage.MenuItem>();
		public MessagingResponse(HttpRequest req) : base(req)
		{
			encoding = "utf-8";
			// A client counts as desktop IE6 when its user agent contains "MSIE 6" and it reports
			// no UaPixels value.
			if (request.SUserAgent != null && request.SUserAgent.IndexOf("MSIE 6") != -1 && request.UaPixels==null)
				isDesktopIE6 = true;
		}

		/// <summary>
		/// Accepts only digits, '+' and spaces, in any order, so "+33 612" passes and "06-12"
		/// fails. An empty string passes. A null string throws NullReferenceException.
		/// </summary>
		private bool isValidNumber(string num)
		{
			for (int i = 0; i < num.Length; i++)
			{
				if (
						num[i] != '+' && 
						num[i]!=' ' && 
						(num[i] < '0' || num[i] > '9')
					) return false;
			}
			return true;
		}

		public override bool Send()
		{
			// Headers go out before any body data written by SendData.
			SendResponseHeaders();

			// create the OutlookSession object
			OutlookSession outlook = new OutlookSession();

			// The title is encoded once and reused in both the title tag and the h1.
			string sTextMessagingEncoded = HtmlPage.HtmlEncode(Languages.getText("textmessaging"));

			// Document begin
			SendData(HtmlPage.docStart1);
			SendData("<link rel=\"stylesheet\" type=\"text/css\" href=\"/style2.css\">");
			// Sets a global the page scripts can read for the localized word "characters".
			SendData("<script type=\"text/javascript\">var txtCharacters='" + Languages.getText("characters") + "';</script>");
			SendData("<script type=\"text/javascript\" src=\"/common.js\"></script>");
			SendData("<title>" + sTextMessagingEncoded + "</title>");
			SendData(HtmlPage.docStart2);

			// Title
			SendData("<h1>");
			htmlImage("/img/messaging.png", 64, 64);
			SendData("&nbsp;" + sTextMessagingEncoded + "</h1>");


			// Submenu

			menu.Add(new HtmlPage.MenuItem(HtmlPage.HtmlEncode(Languages.getText("home")), "/fs/", "/img/favorites.png", "menu"));
			menu.Add(new HtmlPage.MenuItem(HtmlPage.HtmlEncode(Languages.getText("writeamessage")), "/messaging/?page=newmessage", "/img/message.png", "newmessage"));
			menu.Add(new HtmlPage.MenuItem(HtmlPage.HtmlEncode(Languages.getText("inbox")), "/messaging/", "/img/receivedfolder.png", "inbox"));
			menu.Add(new HtmlPage.MenuItem(HtmlPage.HtmlEncode(Languages.getText("sentitems")), "/messaging/?folder=sentitems", "/img/sentfolder.png", "sentitems"));

			// The id, url and image go straight into attributes. The text was HTML-encoded when
			// the item was added.
			for (int i = 0; i < menu.Count; i++)
			{
				SendData("<a id=\"" + menu[i].id + "\" class=\"menuItem\" href=\"" + menu[i].url + "\">");
				htmlImage(menu[i].image, 24, 24);
				SendData(menu[i].text + "</a>");
			}
			SendData("<div class=\"separator\">&nbsp;</div>");

			// Content
			SendData("<div style=\"margin:5px 5px 5px 5px;\">");

			// Which action?

			// sending a message
			string sMsg = request.AllParams["smsbody"];
			// The form from displayNewMessageForm posts smsbody, so its presence selects sending.
			// An empty body still counts.
			if (sMsg != null)
			{
				// This placeholder shows while the message is sent. The script written after
				// success and after failure hides it.
				SendData("<div id=\"sendingMsg\">"+Languages.getText("sendingmessage")+"</div>");
				string recipient = request.AllParams["recipient"];
				try
				{
					// Everything thrown in this block, including the NullReferenceException from a
					// missing recipient, is caught below and its message shown.
					if (!isValidNumber(recipient)) throw new Exception(Languages.getText("invalidphoneformat")+" "+recipient);
					OutlookSmsAccount smsAccount = outlook.SmsAccount;
					SmsMessage smsOutbox = new SmsMessage(recipient, sMsg);
					// The checkbox only submits "chk" when it is ticked.
					if (request.AllParams["RequestDeliveryReport"] == "chk") smsOutbox.RequestDeliveryReport = true;
					else smsOutbox.RequestDeliveryReport = false;
					smsOutbox.Send();

					// Add sent message to storage
					string recipientName = request.AllParams["recipientName"];
					// With no recipientName, the number itself is stored as the name.
					if (recipientName == null) recipientName = recipient;
					else
					{
						// check if corresponds to another contact
						bool ok = false;
						ContactFolder cf = outlook.Contacts;
						// The given name is kept only if some contact has both this mobile number
						// and this FileAs. Any other name is replaced by the number.
						for (int i = 0; i < cf.Items.Count; i++)
						{
							Contact cc = cf.Items[i];
							if (cc.MobileTelephoneNumber == recipient && cc.FileAs==recipientName)
							{
								ok = true;
								break;
							}
						}
						if (!ok)
						{
							recipientName = recipient;
						}
					}
					// Runs only after Send returned. If Send throws, nothing is saved.
					saveSentSMS(sMsg, recipient, recipientName);

					SendData(@"
<script>document.getElementById('sendingMsg').style.visibility='collapse';</script>
");					
					
					SendData("<div class=\"success\">");
					SendData("<span style=\"font-weight:bold;\">"+Languages.getText("messagesent")+" :</span><br/> " + HtmlPage.HtmlEncode(sMsg) + "");
					SendData("<br/><br/>" + Languages.getText("msgto") + " : " + recipient + "");
					if(smsOutbox.RequestDeliveryReport) SendData("<br/>"+Languages.getText("deliveryreportrequested")+"");
					SendData("</div>");
				}
				catch (Exception e)
				{
					// The exception message is HTML-encoded before it is shown.
					SendData("<div class=\"error\"><span style=\"font-weight:bold;color:red;\">" + Languages.getText("messagenotsent") + " :</span><br/>" + HtmlPage.HtmlEncode(e.Message) + "</div>");

					SendData(@"
<script>document.getElementById('sendingMsg').style.visibility='collapse';</script>
");
					
				}
				SendData("<a href=\"/messaging/\"><p>");
				htmlImage("/img/messaging.png", 32, 32);
				SendData(Languages.getText("backtomsglist") + "</p></a>");
			}
			else
			{
				// display message list or form to send new message
				string page = request.AllParams["page"];

				// write a new message form
				if (page == "newmessage")
				{
					// display list of contacts
					displayNewMessageForm(outlook);
				}
				// display messages : page is the group of messages to display
				else 
				{
					// The page defaults to 1, and values below 1 (for example "0" or "-3") are
					// clamped to 1. A non-numeric value makes int.Parse throw FormatException,
					// which is not caught here.
					int pg = 1;
					if (page != null)
					{
						pg = int.Parse(page);
					}
					if (pg < 1) pg = 1;

					displayMessages(pg);
				}
			}


			SendData("</div>");


			// Document end
			SendData(HtmlPage.docEnd);

			return true;
		}

		private void displayMessages(int page)
		{
			int cnt=0, total=0;
			MessagingFolders folder = MessagingFolders.INBOX;
			if (request.AllParams["folder"] == "sentitems") folder = MessagingFolders.SENTITEMS;
			IntPtr pMessageList;
			// Pages hold 10 messages each, so page 3 asks for index 20. cnt receives how many
			// records were returned, and total receives the folder count.
			readMessages(folder, out pMessageList, (page - 1) * 10, 10, ref cnt, ref total);
			
			IntPtr current = pMessageList;

			string title = "inbox";
			if (folder == MessagingFolders.SENTITEMS) title = "sentitems";

			SendData("<h3>" + Languages.getText(title) + " (" + Languages.getText("messagecount").Replace("XX",total+"") + ") :</h3><div style=\"\">");
			for (int i = 0; i < cnt; i++)
			{
				// unmarshal
				IntPtr pSMSMessage = Marshal.ReadIntPtr(current);
				SMSMessage msg = (SMSMessage)Marshal.PtrToStructure(pSMSMessage,typeof(SMSMessage));

				// write html
				string mpPhone = Marshal.PtrToStringUni(msg.sender);
				string mpNom = Marshal.PtrToStringUni(msg.senderName);
				string mpSubject = Marshal.PtrToStringUni(msg.subject);

				if (!msg.read) SendData("<div class=\"unreadMsg\">");
				else SendData("<div class=\"readMsg\">");

				string sender; // format to write

				// When the name equals the number, there is no separate contact name. The text is
				// shown once, and mpNom is cleared so the reply link carries no name. An invalid
				// number blanks mpPhone, which hides the reply link.
				if (mpNom == mpPhone)
				{
					// invalid phone number if not starting correctly
					if (!isValidNumber(mpPhone)) mpPhone = "";
					sender = HtmlPage.HtmlEncode(mpNom);
					mpNom = "";
				}
				else
				{
					// test for badly parsed phone number (made between < > tags, that we ignore)
					int sc = mpPhone.LastIndexOf('<');
					int ec = mpPhone.LastIndexOf('>');
					if (sc != -1 && ec > sc)
						mpPhone = mpPhone.Substring(sc + 1, ec - sc - 1);
					sender = HtmlPage.HtmlEncode(mpNom) + " (" + HtmlPage.HtmlEncode(mpPhone) + ")";
				}
				
				string nameToUseForReply = "";
				if (mpNom != "") nameToUseForReply = "&recipientName="+HtmlPage.UriDataEncode(mpNom);

				SendData("<span class=\"msgDesc\">"+Languages.getText(folder==MessagingFolders.INBOX?"msgfrom":"msgsentto") + " :</span> " + sender + (mpPhone!=""?" - <a href=\"?page=newmessage&recipient=" + HtmlPage.UriDataEncode(mpPhone) + nameToUseForReply +"\">" + Languages.getText("reply") + "</a>":""));

				// Date of receipt
				string date = "";
				// The age is measured against the local-converted date. The unit is chosen by
				// range, and the plural by the component: 90 seconds gives Minutes=1 and the
				// singular form, while 150 minutes gives Hours=2 and the plural form.
				TimeSpan diff = DateTime.Now - msg.dateReceived;
				if (diff < TimeSpan.FromSeconds(60))
				{
					date = "(" + Languages.getText("afewsecondsago") + ")";
				}
				else if (diff < TimeSpan.FromMinutes(60))
				{  
					date = "(" + Languages.getText(diff.Minutes>1?"minutesago":"minuteago").Replace("XX", diff.Minutes + "") + ")";
				}
				else if (diff < TimeSpan.FromHours(24))
				{
					date = "(" + Languages.getText(diff.Hours>1?"hoursago":"hourago").Replace("XX", diff.Hours + "") + ")";
				}
				else if (diff < TimeSpan.FromDays(7))
				{
					date = "(" + Languages.getText(diff.Days>1?"daysago":"dayago").Replace("XX", diff.Days + "") + ")";
				}
				else
				{
					date = "(" + Languages.getText("morethanaweekago") + ")";
				}

				// The date is printed with the default DateTime formatting.
				SendData("<br/><span class=\"msgDesc\">"+Languages.getText(folder==MessagingFolders.INBOX?"msgreceiveddate":"msgsentdate") + " :</span> " + msg.dateReceived + " " + date + "");

				// The body is encoded first and only then are CRLFs turned into br tags, so the
				// inserted tags are not escaped.
				SendData("<br/>" + HtmlPage.HtmlEncode(mpSubject).Replace("\r\n", "<br/>"));
				SendData("</div>");
				// Steps one pointer width to the next entry in the native array.
				current = new IntPtr(current.ToInt64() + IntPtr.Size);
			}

			// The strings were already copied by PtrToStringUni, so the native memory is no longer
			// used after this call.
			freeSMSMessageTab(ref pMessageList, cnt);

			SendData("</div>");

			// Page navigation
			if (cnt > 0)
			{
				// navigation bar
				string folderQuery = "";
				if (folder == MessagingFolders.SENTITEMS) folderQuery = "folder=sentitems&";

				SendData("<div style=\"width:100%;text-align:center;\">");
				// For example, a total of 25 gives 2.5, rounded up to 3 pages.
				int maxpages = (int)Math.Ceiling(total / 10.0f);
				// On the first page "previous" is plain text instead of a link, and the same holds
				// for "next" on the last page.
				if (page > 1)
				{
					SendData("<a href=\"?" + folderQuery + "page=" + (page - 1) + "\">" + Languages.getText("previous") + "</a> - ");
				}
				else
				{
					SendData(Languages.getText("previous") + " - ");
				}

				for (int i = 0; i < maxpages; i++)
				{
					if (page == i + 1)
					{
						SendData("<span style=\"background-color:#FFDDAA;\">"+(i + 1)+"</span> - ");
						continue;
					}
					SendData("<a href=\"?" + folderQuery + "page=" + (i + 1) + "\">" + (i + 1) + "</a> - ");
				}
				if (maxpages > page)
				{
					SendData("<a href=\"?" + folderQuery + "page=" + (page + 1) + "\">" + Languages.getText("next") + "</a>");
				}
				else
				{
					SendData(Languages.getText("next"));
				}
				SendData("</div>");
			}
			// no message
			else
			{
				// An empty result includes a page number past the last page, not only an empty
				// folder.
				if (folder == MessagingFolders.INBOX) SendData("<p>" + Languages.getText("nomsginbox") + "</p>");
				else SendData("<p>" + Languages.getText("nomsg") + "</p>");
			}
		}

		private void displayNewMessageForm(OutlookSession outlook)
		{
			// Empty form with list of recipients
			ContactFolder cf = outlook.Contacts;

			// Display possible recipients
			SendData("<h3>"+Languages.getText("contacts")+" :</h3><div style=\"max-height:150px;overflow-Y:auto;width:600px;\">");
			int cc;
			// cc ends at Items.Count, so "nocontact" appears only when the folder has no contacts
			// at all, not when none of them has a mobile number.
			for (cc = 0; cc < cf.Items.Count; cc++)
			{
				// create the phone contact
				Contact con = cf.Items[cc];
				if (con.MobileTelephoneNumber != "")
				{
					// JavaScriptEncoder escapes the values for the quoted strings in the onclick
					// script. Clicking fills the visible recipient field and the hidden name
					// field.
					SendData("<a href=\"javascript:void(0);\" onclick=\"document.getElementById('recipient').value='"+JavaScriptEncoder.Default.Encode(con.MobileTelephoneNumber)+"';document.getElementById('recipientName').value='"+JavaScriptEncoder.Default.Encode(con.FileAs)+"';\">" + HtmlPage.HtmlEncode(con.FileAs) + " (" + HtmlPage.HtmlEncode(con.MobileTelephoneNumber) + ")</a><br/>");
				}
			}
			if (cc == 0) SendData("<p>"+Languages.getText("nocontact")+"</p>");
			SendData("<p>"+Languages.getText("contactsnote")+"</p>");
			SendData("</div>");

			// form
			SendData("<br/><form method=\"post\" action=\"\">");

			SendData("<br/><h3>"+Languages.getText("msgto")+" :</h3>");
			// The recipient and name are prefilled from the query of a reply link.
			SendData("<input type=\"text\" class=\"textinput\" id=\"recipient\" name=\"recipient\" value=\"" + HtmlPage.HtmlEncode(request.AllParams["recipient"]) + "\"/>");
			SendData("<input type=\"hidden\" id=\"recipientName\" name=\"recipientName\" value=\"" + HtmlPage.HtmlEncode(request.AllParams["recipientName"]) + "\"/>");
			SendData("<br/>");

			SendData("<h3>" + Languages.getText("msgcontent") + " :</h3>");
			// The field name smsbody is what Send checks to choose sending.
			SendData("<textarea class=\"textinput\" id=\"smsText\" name=\"smsbody\" style=\"width:600px;height:100px;\" onkeyup=\"smsTextChanged();\"></textarea><br/>");

			SendData("<div style=\"width:600px;text-align:right;\"><span id=\"nbcharsSMS\">&nbsp;</span><br/>");
			SendData("<input class=\"submitbtn\" type=\"submit\" value=\"" + Languages.getText("sendtextmessage") + "\"/></div>");

			// request delivery report ?
			SendData("<label><input type=\"checkbox\" name=\"RequestDeliveryReport\" value=\"chk\" checked=\"true\"/>" + Languages.getText("requestdeliveryreport") + "</label><br/>");

			SendData("</form>");

			// The localized text holds literal backslash-r-backslash-n sequences, which become br
			// tags here.
			SendData(Languages.getText("sendsmsinfo").Replace("\\r\\n","<br/>")+"<br/>");
		}

		private void htmlImage(string img, int w, int h)
		{
			if (isDesktopIE6)
			{
				// Draws the image as a span whose AlphaImageLoader filter scales it to w by h
				// pixels.
				SendData("<span style=\"line-height:1px;display:inline-block;vertical-align:middle;filter:progid:DXImageTransform.Microsoft.AlphaImageLoader(src='" + img + "', sizingMethod='scale');width:" + w + "px;height:" + h + "px;\"></span>");
				return;
			}

			SendData("<img src=\"" + img + "\" style=\"width:" + w + "px;height:" + h + "px;\">");
		}
	}
}
