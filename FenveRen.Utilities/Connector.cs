using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace FenveRen.Utilities
{
	/// <summary>
	/// TCP client of the FenveRen server. A request is the command line, the byte count of its
	/// data on the next line, then the data. The server answers "R n" and n bytes holding a status
	/// line ("OK ..." or "ERR reason"), "\r\n" and the payload; at any time it may push a
	/// notification line "N type status url", which is queued until GetNotification takes it.
	/// Requests are serialised, so several threads may share one Connector.
	/// </summary>
	public class Connector
	{
		private TcpClient m_Client = null;
		private NetworkStream m_Stream = null;
		private string m_LastError = "";
		private readonly object m_Lock = new object();
		private Queue<Notification> m_Notifications = new Queue<Notification>();

		public bool Connect(string Server, int Port)
		{
			lock (m_Lock)
			{
				Close();
				try
				{
					m_Client = new TcpClient(Server, Port);
					m_Stream = m_Client.GetStream();
					return true;
				}
				catch (Exception x)
				{
					m_LastError = x.Message;
					Close();
					return false;
				}
			}
		}

		public bool Login(string User, string Password)
		{
			string response = "";
			return Request("login " + User + " " + Password, ref response);
		}

		public bool Device(string Name)
		{
			string response = "";
			return Request("device " + Name, ref response);
		}

		public void Close()
		{
			lock (m_Lock)
			{
				if (m_Client != null)
					m_Client.Close();
				m_Client = null;
				m_Stream = null;
			}
		}

		public bool IsConnected()
		{
			return m_Stream != null;
		}

		public string LastError()
		{
			return m_LastError;
		}

		public bool Request(string Command, ref string Response)
		{
			return Submit(Command, "", ref Response);
		}

		/// <summary>
		/// Sends a command with its data and waits for the reply; true when its status is OK, which
		/// clears LastError, else the status line is kept for it. A lost connection is closed.
		/// </summary>
		public bool Submit(string Command, string Data, ref string Response)
		{
			lock (m_Lock)
			{
				Response = "";
				if (m_Stream == null)
				{
					m_LastError = "Not connected";
					return false;
				}
				try
				{
					byte[] data = Encoding.UTF8.GetBytes(Data);
					byte[] head = Encoding.UTF8.GetBytes(Command + "\r\n" + data.Length + "\r\n");
					m_Stream.Write(head, 0, head.Length);
					m_Stream.Write(data, 0, data.Length);
					string line;
					while ((line = ReadLine(m_Stream)).StartsWith("N "))
						m_Notifications.Enqueue(ParseNotification(line));
					Response = ReadData(m_Stream, int.Parse(line.Substring(2)));
				}
				catch (Exception x)
				{
					m_LastError = x.Message;
					Close();
					return false;
				}
				if (Response.StartsWith("OK"))
				{
					m_LastError = "";
					return true;
				}
				int end = Response.IndexOf("\r\n");
				m_LastError = end == -1 ? Response : Response.Substring(0, end);
				if (m_LastError.StartsWith("ERR "))
					m_LastError = m_LastError.Substring(4);
				return false;
			}
		}

		public bool Delete(string Url)
		{
			string response = "";
			return Request("delete " + Url, ref response);
		}

		public bool SetLocalId(string Url, string LocalId)
		{
			string response = "";
			return Request("setlocalid " + Url + " " + LocalId, ref response);
		}

		public bool ResetFolderStatus(string Url)
		{
			string response = "";
			return Request("resetfolderstatus " + Url, ref response);
		}

		/// <summary>
		/// Makes a new server folder of the kind given by its type root (such as "/calendar") and
		/// records EntryId as its local id.
		/// </summary>
		public bool AddFolder(string Url, string Name, string EntryId)
		{
			string response = "";
			return Request("addfolder " + Url + " " + EntryId + " " + Name, ref response);
		}

		/// <summary>
		/// Takes in the notifications that have arrived, without waiting for more.
		/// </summary>
		public void Timer()
		{
			lock (m_Lock)
			{
				try
				{
					while (m_Stream != null && m_Client.Client.Poll(0, SelectMode.SelectRead))
						m_Notifications.Enqueue(ParseNotification(ReadLine(m_Stream)));
				}
				catch (Exception x)
				{
					m_LastError = x.Message;
					Close();
				}
			}
		}

		public bool GetNotification(ref Notification Notify)
		{
			lock (m_Lock)
			{
				if (m_Notifications.Count == 0)
					return false;
				Notify = m_Notifications.Dequeue();
				return true;
			}
		}

		private static Notification ParseNotification(string Line)
		{
			string[] parts = Line.Split(new char[] { ' ' }, 4);
			Notification n = new Notification();
			n.Type = (Notification.CALLBACKTYPE)Enum.Parse(typeof(Notification.CALLBACKTYPE), parts[1]);
			n.Status = int.Parse(parts[2]);
			n.Url = parts.Length > 3 ? parts[3] : "";
			return n;
		}

		/// <summary>
		/// Reads one line without its "\r\n", a byte at a time so that nothing after it is taken
		/// from the stream; throws when the other side has closed.
		/// </summary>
		public static string ReadLine(Stream S)
		{
			List<byte> line = new List<byte>();
			int b;
			while ((b = S.ReadByte()) != '\n')
			{
				if (b == -1)
					throw new IOException("Connection closed");
				line.Add((byte)b);
			}
			return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
		}

		public static string ReadData(Stream S, int Count)
		{
			byte[] data = new byte[Count];
			for (int done = 0, n; done < Count; done += n)
				if ((n = S.Read(data, done, Count - done)) <= 0)
					throw new IOException("Connection closed");
			return Encoding.UTF8.GetString(data);
		}
	}
}
