// Stand-in for the phone's Pocket Outlook API: only the members that MessagingService.cs calls.
// Contacts come from contacts.txt in the working directory, one a line: name TAB mobile number.
// SmsMessage.Send() stands in for the radio: it prints the message.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsMobile.PocketOutlook
{
	class OutlookSession
	{
		public ContactFolder Contacts = new ContactFolder();
		public OutlookSmsAccount SmsAccount = new OutlookSmsAccount();
	}

	class OutlookSmsAccount
	{
	}

	class ContactFolder
	{
		public List<Contact> Items = new List<Contact>();

		public ContactFolder()
		{
			if (!File.Exists("contacts.txt")) return;
			foreach (string line in File.ReadAllLines("contacts.txt"))
			{
				string[] f = line.Split('\t');
				Contact c = new Contact();
				c.FileAs = f[0];
				c.MobileTelephoneNumber = f.Length > 1 ? f[1] : "";
				Items.Add(c);
			}
		}
	}

	class Contact
	{
		public string FileAs;
		public string MobileTelephoneNumber;
	}

	class SmsMessage
	{
		public bool RequestDeliveryReport;
		string to, body;

		public SmsMessage(string to, string body)
		{
			this.to = to;
			this.body = body;
		}

		public void Send()
		{
			Console.WriteLine("SMS to " + to + (RequestDeliveryReport ? ", delivery report requested: " : ": ") + body);
		}
	}
}

// nothing of it is called
namespace Microsoft.WindowsMobile.PocketOutlook.MessageInterception
{
}
