using System;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace FenveRen.Utilities
{
	/// <summary>
	/// Builds the XML document of an item sent to the server: OpenKey and CloseKey enclose a set
	/// of fields, each written as an element with its escaped value.
	/// </summary>
	public class XmlOutBuf
	{
		private StringBuilder m_Data = new StringBuilder();
		private Stack<string> m_Keys = new Stack<string>();

		public void OpenKey(string Name)
		{
			m_Keys.Push(Name);
			m_Data.Append("<" + Name + ">");
		}

		public void CloseKey()
		{
			m_Data.Append("</" + m_Keys.Pop() + ">");
		}

		public void AppendField(string Name, string Value)
		{
			m_Data.Append("<" + Name + ">" + SecurityElement.Escape(Value ?? "") + "</" + Name + ">");
		}

		public void AppendField(string Name, int Value)
		{
			AppendField(Name, Value.ToString());
		}

		public void AppendField(string Name, uint Value)
		{
			AppendField(Name, Value.ToString());
		}

		/// <summary>
		/// Written as 1 or 0, which the reading side takes back with int.Parse.
		/// </summary>
		public void AppendField(string Name, bool Value)
		{
			AppendField(Name, Value ? "1" : "0");
		}

		/// <summary>
		/// Written in the round-trip form, which DateTime.Parse reads back to the same value.
		/// </summary>
		public void AppendField(string Name, DateTime Value)
		{
			AppendField(Name, Value.ToString("o"));
		}

		public string Data()
		{
			return m_Data.ToString();
		}
	}
}
