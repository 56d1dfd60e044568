using System;
using System.Collections.Generic;
using System.IO;

namespace Util
{
	class Languages
	{
		static Dictionary<string, string> texts;

		// the text for key from lang/en.txt, the key when it has none
		public static string getText(string key)
		{
			// Loaded on first call without a lock. Lines without '=' or starting with it are
			// skipped, and a repeated key keeps its last value.
			if (texts == null)
			{
				Dictionary<string, string> t = new Dictionary<string, string>();
				foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "lang", "en.txt")))
				{
					int i = line.IndexOf('=');
					if (i > 0) t[line.Substring(0, i)] = line.Substring(i + 1);
				}
				texts = t;
			}
			string s;
			return texts.TryGetValue(key, out s) ? s : key;
		}
	}
}
