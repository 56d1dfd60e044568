/*
 * Holds the fixed head and tail strings of an HTML document, two encoding helpers over WebUtility
 * and Uri, and a menu entry that holds a text, a link, an image and an id.
 */
using System;
using System.Net;

namespace httpserv
{
	class HtmlPage
	{
		public const string docStart1 = "<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\">";
		public const string docStart2 = "</head><body>";
		public const string docEnd = "</body></html>";

		public static string HtmlEncode(string s)
		{
			return WebUtility.HtmlEncode(s);
		}

		// percent-encodes a data string ('+' gives %2B, '/' %2F)
		public static string UriDataEncode(string s)
		{
			return Uri.EscapeDataString(s);
		}

		public class MenuItem
		{
			public string text, url, image, id;

			public MenuItem(string text, string url, string image, string id)
			{
				this.text = text;
				this.url = url;
				this.image = image;
				this.id = id;
			}
		}
	}
}
