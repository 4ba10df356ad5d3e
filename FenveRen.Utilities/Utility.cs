using System;

namespace FenveRen.Utilities
{
	public class Utility
	{
		/// <summary>
		/// Returns the text after Header on the header line that starts with it, for example " a@b"
		/// for "FROM:" in "TYPE: MESS\nFROM: a@b\n\nbody"; the headers end at the first blank line,
		/// and a header that is not there gives "".
		/// </summary>
		public static string HeaderString(string Header, string Message)
		{
			foreach (string line in Message.Split('\n'))
			{
				if (line.Trim() == "")
					break;
				if (line.StartsWith(Header))
					return line.Substring(Header.Length);
			}
			return "";
		}
	}
}
