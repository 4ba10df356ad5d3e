// Stand-in for the FenveRen server, which can't be had here: a small console program that keeps
// accounts (from accounts.txt), folders, items and chat messages in memory and serves them on
// 127.0.0.1 (port from the command line, 8090 by default). It is not the real server.
//
// Wire format: a request is a command line, a line with the byte count of its data, then the
// data (UTF-8). A reply is "R n" and n bytes: a status line ("OK" or "ERR reason"), "\r\n" and the
// XML payload (or a chat message's text). A notification is pushed at any time as one line
// "N <Notification.CALLBACKTYPE> <status> <url>"; a read of an item is told to the others too.
// A line "alert <address> <text>" typed at the console sends that user an alert.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using FenveRen.Utilities;

namespace FenveRen.Server
{
	public class Server
	{
		class Session
		{
			public Stream Stream;
			public string User = "", Device = "";
		}

		class Folder
		{
			public string Url, Name, Owner, Kind;
		}

		class Item
		{
			public string Url, Kind;
			public DateTime Modified;
			public Dictionary<string, string> Fields = new Dictionary<string, string>();
			public Dictionary<string, string> LocalIds = new Dictionary<string, string>();
		}

		static readonly string[] Kinds = { "addressbook", "tasklist", "calendar", "notebook" };
		static readonly string[] ItemKinds = { "contact", "task", "event", "note" };
		static readonly string[] FolderNames = { "Contacts", "Tasks", "Calendar", "Notes" };
		// The fields that the clients read back from "get"; the ones never put are filled in.
		static readonly string[][] Fields = {
			("mail info cn categories givenname sn initials title o ou facsimiletelephonenumber telephonenumber postaladdress l st c " +
			"postalcode otherpager url homephone mobile otherfacsimiletelephonenumber homepostaladdress").Split(' '),
			("subject notes categories reminder_type event_type event_status nodue start duration priority recurrence_type n_days n_weeks " +
			"weekday n_months day_of_month week_of_month day_of_week month_of_year recurrence_endcondition recurrence_end").Split(' '),
			("subject notes location categories reminder_type event_status start duration allday recurrence_type n_days n_weeks weekday " +
			"n_months day_of_month week_of_month day_of_week month_of_year recurrence_endcondition recurrence_end recurrence_count").Split(' '),
			"subject body categories".Split(' ') };
		static readonly string[] TextFields = { "subject", "notes", "location", "categories", "body" };

		readonly object m_Lock = new object();
		readonly Dictionary<string, string> m_Passwords = new Dictionary<string, string>();
		readonly List<Folder> m_Folders = new List<Folder>();
		readonly Dictionary<string, Item> m_Items = new Dictionary<string, Item>();
		readonly Dictionary<string, KeyValuePair<string, string>> m_Messages = new Dictionary<string, KeyValuePair<string, string>>();
		readonly List<Session> m_Sessions = new List<Session>();
		TcpListener m_Listener;
		int m_NextId = 1;

		/// <summary>
		/// Reads the accounts ("address password" a line) and gives each its four folders.
		/// </summary>
		public Server(string AccountsFile)
		{
			foreach (string line in File.ReadAllLines(AccountsFile))
			{
				string[] parts = line.Trim().Split(' ');
				if (parts.Length < 2)
					continue;
				m_Passwords[parts[0]] = parts[1];
				for (int k = 0; k < Kinds.Length; k++)
					AddFolder(parts[0], Kinds[k], FolderNames[k]);
			}
		}

		Folder AddFolder(string Owner, string Kind, string Name)
		{
			string[] address = Owner.Split('@');
			Folder f = new Folder();
			f.Owner = Owner;
			f.Kind = ItemKinds[Array.IndexOf(Kinds, Kind)];
			f.Name = "/" + Kind + "/" + address[1] + "/" + address[0] + "/" + Name;
			// Folder urls become registry key names on the client: plain lower case, no '/'.
			f.Url = (address[0] + "." + address[1] + "." + Kind).ToLower();
			if (m_Folders.Any(o => o.Url == f.Url))
				f.Url += "." + m_NextId++;
			m_Folders.Add(f);
			return f;
		}

		public int Start(int Port)
		{
			m_Listener = new TcpListener(IPAddress.Loopback, Port);
			m_Listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
			return ((IPEndPoint)m_Listener.LocalEndpoint).Port;
		}

		public void Stop()
		{
			m_Listener.Stop();
			lock (m_Lock)
				foreach (Session s in m_Sessions)
					s.Stream.Close();
		}

		void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = m_Listener.AcceptTcpClient();
					Session s = new Session();
					s.Stream = client.GetStream();
					lock (m_Lock)
						m_Sessions.Add(s);
					new Thread(() => Serve(s)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
			}
		}

		void Serve(Session s)
		{
			try
			{
				while (true)
				{
					string command = Connector.ReadLine(s.Stream);
					string data = Connector.ReadData(s.Stream, int.Parse(Connector.ReadLine(s.Stream)));
					string reply;
					lock (m_Lock)
					{
						try
						{
							reply = Handle(s, command, data);
						}
						catch (Exception x)
						{
							reply = "ERR " + x.Message;
						}
					}
					byte[] bytes = Encoding.UTF8.GetBytes(reply);
					Write(s, "R " + bytes.Length + "\r\n", bytes);
				}
			}
			catch (Exception)
			{
			}
			lock (m_Lock)
			{
				m_Sessions.Remove(s);
				if (s.User != "")
					Notify(s, Notification.CALLBACKTYPE.kMapiServerConnectionChange, 0, s.User, false);
			}
		}

		void Write(Session s, string Head, byte[] Data)
		{
			lock (s)
			{
				byte[] head = Encoding.UTF8.GetBytes(Head);
				s.Stream.Write(head, 0, head.Length);
				s.Stream.Write(Data, 0, Data.Length);
			}
		}

		/// <summary>
		/// Pushes a notification to the other logged-in clients; item and folder changes only to
		/// those that sync a device.
		/// </summary>
		void Notify(Session From, Notification.CALLBACKTYPE Type, int Status, string Url, bool DevicesOnly)
		{
			foreach (Session s in m_Sessions)
				if (s != From && s.User != "" && (!DevicesOnly || s.Device != ""))
					Send(s, Type, Status, Url);
		}

		void Send(Session s, Notification.CALLBACKTYPE Type, int Status, string Url)
		{
			try
			{
				Write(s, "N " + Type + " " + Status + " " + Url + "\r\n", new byte[0]);
			}
			catch (Exception)
			{
			}
		}

		string Handle(Session s, string Command, string Data)
		{
			string[] args = Command.Split(new char[] { ' ' }, 2);
			string arg = args.Length > 1 ? args[1] : "";
			if (args[0] == "login")
			{
				string[] login = arg.Split(new char[] { ' ' }, 2);
				string password;
				if (!m_Passwords.TryGetValue(login[0], out password))
					return "ERR Unknown user " + login[0];
				if (login.Length < 2 || login[1] != password)
					return "ERR Wrong password for " + login[0];
				s.User = login[0];
				Notify(s, Notification.CALLBACKTYPE.kMapiServerConnectionChange, 1, s.User, false);
				return "OK";
			}
			if (s.User == "")
				return "ERR Not logged in";
			switch (args[0])
			{
				case "device":
					// Local ids are kept for this device as used by this account.
					s.Device = s.User + " " + arg;
					return "OK";
				case "status":
					Notify(s, Notification.CALLBACKTYPE.kMapiServerConnectionChange, int.Parse(arg), s.User, false);
					return "OK";
				case "directory":
					StringBuilder dir = new StringBuilder("<folders>");
					foreach (Folder f in m_Folders)
						dir.Append("<folder><url>" + f.Url + "</url><name>" + SecurityElement.Escape(f.Name) + "</name><rights>" + Rights(s, f) + "</rights></folder>");
					return "OK\r\n" + dir + "</folders>";
				case "list":
					StringBuilder list = new StringBuilder("<items>");
					foreach (Item i in ItemsOf(FindFolder(arg, s, "R")))
						list.Append("<item><url>" + i.Url + "</url><lurl>" + SecurityElement.Escape(LocalId(s, i)) + "</lurl><modified>" + i.Modified.ToString("o") + "</modified></item>");
					return "OK\r\n" + list + "</items>";
				case "get":
					KeyValuePair<string, string> message;
					if (m_Messages.TryGetValue(arg, out message) && message.Key == s.User)
					{
						m_Messages.Remove(arg);
						return "OK\r\n" + message.Value;
					}
					Item read = FindItem(arg, s, "R");
					Notify(s, Notification.CALLBACKTYPE.kMapiServerItemRead, 0, read.Url, true);
					return "OK\r\n" + ItemXml(read);
				case "put":
					return Put(s, arg, Data);
				case "delete":
					Item gone = FindItem(arg, s, "D");
					m_Items.Remove(gone.Url);
					NotifyItem(s, Notification.CALLBACKTYPE.kMapiServerItemRemoved, gone.Url);
					return "OK";
				case "setlocalid":
					string[] ids = arg.Split(' ');
					FindItem(ids[0], s, "R").LocalIds[s.Device] = ids[1];
					return "OK";
				case "resetfolderstatus":
					foreach (Item i in ItemsOf(FindFolder(arg, s, "R")))
						i.LocalIds.Remove(s.Device);
					return "OK";
				case "addfolder":
					string[] add = arg.Split(new char[] { ' ' }, 3);
					Folder folder = AddFolder(s.User, add[0].Trim('/'), add[2]);
					Notify(s, Notification.CALLBACKTYPE.kMapiServerFolderNew, 0, folder.Url, true);
					return "OK\r\n<folder><url>" + folder.Url + "</url></folder>";
				case "send":
					string[] send = arg.Split(' ');
					Deliver(send[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), "MESS", s.User, send[1], Data);
					return "OK";
			}
			return "ERR Unknown command " + args[0];
		}

		string Rights(Session s, Folder f)
		{
			return f.Owner == s.User ? "RWD" : "R";
		}

		Folder FindFolder(string Url, Session s, string Right)
		{
			Folder f = m_Folders.FirstOrDefault(o => o.Url == Url);
			if (f == null)
				throw new Exception("No such folder " + Url);
			if (!Rights(s, f).Contains(Right))
				throw new Exception("No right " + Right + " on " + Url);
			return f;
		}

		Item FindItem(string Url, Session s, string Right)
		{
			Item i;
			if (!m_Items.TryGetValue(Url, out i))
				throw new Exception("No such item " + Url);
			FindFolder(FolderOf(Url), s, Right);
			return i;
		}

		static string FolderOf(string Url)
		{
			return Url.Substring(0, Url.LastIndexOf('/'));
		}

		IEnumerable<Item> ItemsOf(Folder f)
		{
			return m_Items.Values.Where(i => FolderOf(i.Url) == f.Url).ToList();
		}

		string LocalId(Session s, Item i)
		{
			string id;
			return i.LocalIds.TryGetValue(s.Device, out id) ? id : "";
		}

		/// <summary>
		/// Stores the fields of the document; "&lt;folder url&gt;/*" makes a new item. The lurl
		/// field is kept as the item's local id for this device.
		/// </summary>
		string Put(Session s, string Url, string Data)
		{
			Item i;
			Notification.CALLBACKTYPE type = Notification.CALLBACKTYPE.kMapiServerItemStore;
			if (Url.EndsWith("/*"))
			{
				Folder f = FindFolder(FolderOf(Url), s, "W");
				i = new Item();
				i.Url = f.Url + "/" + m_NextId++;
				i.Kind = f.Kind;
				m_Items[i.Url] = i;
				type = Notification.CALLBACKTYPE.kMapiServerItemNew;
			}
			else
				i = FindItem(Url, s, "W");
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Data);
			// A field sent twice keeps its first value, as the add-in reads it with node["name"].
			foreach (XmlNode field in doc.DocumentElement.ChildNodes)
				if (doc.DocumentElement[field.Name] == field)
					i.Fields[field.Name] = field.InnerText;
			if (i.Fields.ContainsKey("lurl"))
				i.LocalIds[s.Device] = i.Fields["lurl"];
			i.Modified = DateTime.Now;
			NotifyItem(s, type, i.Url);
			return "OK\r\n<item><url>" + i.Url + "</url><modified>" + i.Modified.ToString("o") + "</modified></item>";
		}

		void NotifyItem(Session s, Notification.CALLBACKTYPE Type, string Url)
		{
			Notify(s, Type, 0, Url, true);
			Notify(s, Notification.CALLBACKTYPE.kMapiServerFolderChange, 0, FolderOf(Url), true);
		}

		/// <summary>
		/// Every field that the clients read, with the ones never put filled in; a note's body is
		/// sent base64 encoded.
		/// </summary>
		string ItemXml(Item i)
		{
			StringBuilder xml = new StringBuilder("<" + i.Kind + ">");
			foreach (string name in Fields[Array.IndexOf(ItemKinds, i.Kind)])
			{
				string value;
				if (!i.Fields.TryGetValue(name, out value))
					value = i.Kind == "contact" || TextFields.Contains(name) ? "" :
						name == "start" || name == "recurrence_end" ? i.Modified.ToString("o") : name == "priority" ? "1" : "0";
				if (i.Kind == "note" && name == "body")
					value = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
				xml.Append("<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">");
			}
			return xml + "<modified>" + i.Modified.ToString("o") + "</modified></" + i.Kind + ">";
		}

		/// <summary>
		/// Keeps a chat message for each addressee that is logged in and tells it the message's
		/// url, which it fetches once with get. The headers name the sender, the other addresses
		/// and the session id.
		/// </summary>
		void Deliver(string[] To, string Type, string From, string SessionId, string Text)
		{
			foreach (Session s in m_Sessions.ToList())
			{
				if (s.User == "" || !To.Contains(s.User))
					continue;
				string url = "message/" + m_NextId++;
				m_Messages[url] = new KeyValuePair<string, string>(s.User, "TYPE: " + Type + "\nFROM: " + From + "\nTO: " +
					string.Join(",", To.Where(a => a != s.User)) + "\nSESSION: " + SessionId + "\n\n" + Text);
				Send(s, Notification.CALLBACKTYPE.kMapiServerItemNew, 0, url);
			}
		}

		public void Alert(string Address, string Text)
		{
			lock (m_Lock)
				Deliver(new string[] { Address }, "ALERT", "", "alert" + m_NextId++, Text);
		}

		static void Main(string[] args)
		{
			string accounts = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
			Server server = new Server(accounts);
			int port = server.Start(args.Length > 0 ? int.Parse(args[0]) : 8090);
			Console.WriteLine("FenveRen server stand-in on 127.0.0.1:" + port + "; type: alert <address> <text>");
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] parts = line.Split(new char[] { ' ' }, 3);
				if (parts[0] == "alert" && parts.Length == 3)
					server.Alert(parts[1], parts[2]);
			}
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
