/*
 * Tests start the Outlook add-in through its module against the per-test server. They drive its
 * pane and dialogs, then check both the Outlook folders it makes under Public and what another
 * client sees on the server. The constructor clears the add-in's registry key and a cache file, so
 * each test starts with nothing stored. Start writes the connection settings, and Link ticks a
 * server folder and syncs until the matching Outlook folder exists. Sync waits until the add-in is
 * idle, clicks the sync button and waits for the Version value to be written again. The tests then
 * change either side and sync to watch the change arrive.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using FenveRen.OutlookConnector;
using FenveRen.Utilities;
using Microsoft.Win32;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace FenveRen.Tests
{
	/// <summary>
	/// The add-in started through its own AddinModule in the stand-in host, as the host does.
	/// </summary>
	public class OutlookConnectorTests : ServerTest
	{
		/// <summary>
		/// One Outlook application object per test instance serves every helper; module is set by
		/// Start and shut down in Dispose.
		/// </summary>
		protected Outlook.Application app = new Outlook.Application();
		protected ADXAddinModule module;

		public OutlookConnectorTests()
		{
			// The second argument false keeps DeleteSubKeyTree from throwing when the key is
			// absent, so a first run and a rerun start alike.
			Registry.CurrentUser.CreateSubKey("SOFTWARE").DeleteSubKeyTree("FenveRenTechnology", false);
			File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ftgoldada.dat");
		}

		public override void Dispose()
		{
			// Shutdown runs only if Start was called. Forms are closed from a copied list, because
			// closing a form changes OpenForms while it is enumerated.
			if (module != null)
				module.OnBeginShutdown();
			foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
				f.Close();
			base.Dispose();
		}

		protected static RegistryKey Settings()
		{
			return Registry.CurrentUser.CreateSubKey("SOFTWARE\\FenveRenTechnology\\OutlookConnector");
		}

		protected void Start(string user)
		{
			RegistryKey key = Settings();
			// The settings the add-in reads at start: server, port, user, and the password
			// encrypted under the key name "OutlookConnector". The add-in assembly then loads from
			// the test directory.
			key.SetValue("Server", "127.0.0.1");
			key.SetValue("port", port);
			key.SetValue("UserName", user);
			key.SetValue("password", StringHandling.Encrypt("secret", "OutlookConnector"));
			module = OutlookHost.Program.Start(app, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenveRenOutlookConnector.dll"));
		}

		protected ListView Pane()
		{
			// The pane is the first Add-in Express Outlook form that is open; its list view holds
			// one row per server folder, with the folder url as Tag.
			return Find<ListView>(Application.OpenForms.OfType<AddinExpress.OL.ADXOlForm>().First(), "listView1");
		}

		protected static string[] Folders()
		{
			// Each server folder the add-in knows of is a subkey of Folders, named by its url.
			return Settings().CreateSubKey("Folders").GetSubKeyNames();
		}

		protected Form PaneForm()
		{
			return Pane().FindForm();
		}

		/// <summary>
		/// Presses "Synchronize Account" when the add-in is idle and waits for that pass to end.
		/// </summary>
		protected void Sync()
		{
			AddinModule addin = (AddinModule)module;
			Button sync = Find<Button>(PaneForm(), "btnSync");
			// The Version value is removed before the click, so its return marks the end of this
			// pass and not of an earlier one.
			Pump(() => addin.isOnline() && !addin.isSyncing() && sync.Enabled);
			Settings().DeleteValue("Version", false);
			sync.PerformClick();
			Pump(() => Settings().GetValue("Version") != null);
		}

		protected Outlook.MAPIFolder Public()
		{
			// Public is looked for among the folders under the parent of the Inbox, walked by name
			// until it is met.
			Outlook.Folders folders = ((Outlook.MAPIFolder)app.GetNamespace("MAPI").GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Parent).Folders;
			Outlook.MAPIFolder folder = folders.GetFirst();
			while (folder.Name != "Public")
				folder = folders.GetNext();
			return folder;
		}

		protected Outlook.MAPIFolder Child(Outlook.MAPIFolder parent, Func<Outlook.MAPIFolder, bool> which)
		{
			// Returns the first subfolder the predicate accepts, or null when none does.
			for (Outlook.MAPIFolder f = parent.Folders.GetFirst(); f != null; f = parent.Folders.GetNext())
				if (which(f))
					return f;
			return null;
		}

		/// <summary>
		/// Ticks the server folder in the pane and returns the Outlook folder made for it.
		/// </summary>
		protected Outlook.MAPIFolder Link(string url)
		{
			// The directory must first be complete in the registry. The first sync lets the pane
			// list it, and ticking the row stores the new Outlook folder's EntryID under olFolder
			// at once. The second sync lets that pass finish, and the folder is then found under
			// Public by that id.
			Pump(() => Folders().Length == 16);
			Sync();
			Pane().Items.Cast<ListViewItem>().First(i => (string)i.Tag == url).Checked = true;
			string id = (string)Settings().OpenSubKey("Folders\\" + url).GetValue("olFolder");
			Sync();
			return Child(Public(), f => f.EntryID == id);
		}

		protected static T[] ItemsOf<T>(Outlook.MAPIFolder folder)
		{
			// Walks Count items with GetFirst for the first and GetNext for the rest, and casts
			// each to T.
			return Enumerable.Range(0, folder.Items.Count).Select(i => (T)(i == 0 ? folder.Items.GetFirst() : folder.Items.GetNext())).ToArray();
		}

		protected static string Put(Connector c, string url, string xml)
		{
			string response = "";
			Assert.True(c.Submit("put " + url, xml, ref response), c.LastError());
			// Asserts success, showing LastError on failure, and returns the text after the first
			// <url> tag up to the next '<'.
			return response.Substring(response.IndexOf("<url>") + 5).Split('<')[0];
		}

		protected static string Get(Connector c, string url)
		{
			string response = "";
			// Returns null when the get fails, so callers can test whether an item still exists.
			return c.Request("get " + url, ref response) ? response : null;
		}

		protected static string[] List(Connector c, string folder)
		{
			string response = "";
			Assert.True(c.Request("list " + folder, ref response));
			// Splits on every <url> tag, skips the text before the first one, and keeps each url
			// up to its closing tag.
			return response.Split(new string[] { "<url>" }, StringSplitOptions.None).Skip(1).Select(u => u.Split('<')[0]).ToArray();
		}

		/// <summary>
		/// Clicks a button of a dialog that runs on another thread, where PerformClick may find
		/// the button not yet selectable.
		/// </summary>
		protected static void Click(Button button)
		{
			// Invokes the non-public OnClick directly, which raises Click without PerformClick's
			// check that the button can be selected.
			typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
		}

		/// <summary>
		/// Fills in the whole connect dialog, since it may not have loaded what is stored yet.
		/// </summary>
		protected void Fill(Form dialog, string user)
		{
			Find<TextBox>(dialog, "txtServer").Text = "127.0.0.1";
			Find<NumericUpDown>(dialog, "numPort").Value = port;
			Find<TextBox>(dialog, "txtUserName").Text = user;
			Find<TextBox>(dialog, "txtPassword").Text = "secret";
			// OK is pressed through Click, since the dialog lives on the add-in's own thread.
			Click(Find<Button>(dialog, "btnOK"));
		}

		/// <summary>
		/// Waits for a form that the add-in shows on its worker thread and acts on it there.
		/// </summary>
		protected static void Answer(string title, Action<Form> act)
		{
			Form form = null;
			// The form must match the caption exactly, be visible and have a handle, so
			// BeginInvoke has a window to post to.
			Pump(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible && f.IsHandleCreated)) != null);
			// Mono's Invoke runs at once on this thread, beside the dialog's Load; BeginInvoke waits
			// its turn.
			form.EndInvoke(form.BeginInvoke(act, form));
			// A dialog on another thread may lose its handle while it still reads as visible.
			Pump(() => !form.Visible || !form.IsHandleCreated);
		}

		[Fact]
		public void TheAddinLogsInWritesTheDirectoryAndThePaneListsIt()
		{
			Start(User);
			// Logging in writes all 16 folder entries to the registry before the pane can list
			// them.
			Pump(() => Folders().Length == 16);
			RegistryKey calendar = Settings().OpenSubKey("Folders\\friend.test0.mail.example.calendar");
			// Type holds the Outlook default-folder value, and Mailbox holds the owning account's
			// name before the domain.
			Assert.Equal((int)Outlook.OlDefaultFolders.olFolderCalendar, calendar.GetValue("Type"));
			Assert.Equal("Calendar", calendar.GetValue("Name"));
			Assert.Equal("friend", calendar.GetValue("Mailbox"));
			Find<Button>(Pane().Parent, "btnSync").PerformClick();
			Pump(() => Pane().Items.Count == 16);
			ListViewItem item = Pane().Items.Cast<ListViewItem>().First(i => (string)i.Tag == "friend.test0.mail.example.calendar");
			Assert.Equal(9, item.ImageIndex);
			// Column 3 of the row shows the owner's full address.
			Assert.Equal(Friend, item.SubItems[3].Text);
			Assert.Equal("Disconnect", Find<Button>(Pane().Parent, "btnConnectToggle").Text);
		}

		const string Contacts = "user.test0.mail.example.addressbook", Tasks = "user.test0.mail.example.tasklist",
			Calendar = "user.test0.mail.example.calendar", Notes = "user.test0.mail.example.notebook";

		[Fact]
		public void TickingAFolderLinksItAndUntickingDeletesIt()
		{
			Start(User);
			Outlook.MAPIFolder own = Link(Tasks);
			Outlook.MAPIFolder friends = Link("friend.test0.mail.example.calendar");
			Assert.Equal("Tasks", own.Name);
			Assert.Equal(Outlook.OlItemType.olTaskItem, own.DefaultItemType);
			// A folder of another account gets that account's mailbox name in brackets; the pane's
			// second column shows the same name.
			Assert.Equal("Calendar [friend]", friends.Name);
			Assert.Equal(Outlook.OlItemType.olAppointmentItem, friends.DefaultItemType);
			Assert.Equal("Calendar [friend]", Pane().Items.Cast<ListViewItem>().First(i => (string)i.Tag == "friend.test0.mail.example.calendar").SubItems[1].Text);

			// Unticking removes the Outlook folder at once and sets olFolder to an empty string,
			// while other linked folders stay.
			Pane().Items.Cast<ListViewItem>().First(i => (string)i.Tag == "friend.test0.mail.example.calendar").Checked = false;
			Assert.Null(Child(Public(), f => f.Name == "Calendar [friend]"));
			Assert.Equal("", Settings().OpenSubKey("Folders\\friend.test0.mail.example.calendar").GetValue("olFolder"));
			Assert.NotNull(Child(Public(), f => f.Name == "Tasks"));
		}

		[Fact]
		public void ContactsSyncBothWays()
		{
			Start(User);
			Connector phone = Login(User, "phone");
			// An item put from another device before linking is pulled in by the syncs inside
			// Link.
			Put(phone, Contacts + "/*", "<contact><cn>Doe, Jane</cn><mail>jane@example.org</mail><givenname>Jane</givenname></contact>");
			Outlook.MAPIFolder folder = Link(Contacts);
			Outlook.ContactItem jane = ItemsOf<Outlook.ContactItem>(folder).Single();
			Assert.Equal("Doe, Jane", jane.FileAs);
			Assert.Equal("jane@example.org", jane.Email1Address);

			Outlook.ContactItem bob = (Outlook.ContactItem)folder.Items.Add(Outlook.OlItemType.olContactItem);
			bob.FileAs = "Bob";
			bob.MobileTelephoneNumber = "555 1234";
			bob.Save();
			// The contact made in Outlook reaches the server at the next sync, and that sync
			// brings back no second copy.
			Sync();
			Assert.Equal(2, List(phone, Contacts).Length);
			Assert.Contains(List(phone, Contacts), u => Get(phone, u).Contains("<mobile>555 1234</mobile>"));
			Assert.Equal(2, folder.Items.Count);
		}

		[Fact]
		public void TasksWithARecurrenceOrNoDueDateComeBackFromTheServer()
		{
			Start(User);
			Outlook.MAPIFolder folder = Link(Tasks);
			// Three tasks are saved: one recurring, one without dates and one with only a due
			// date.
			Outlook.TaskItem weekly = (Outlook.TaskItem)folder.Items.Add(Outlook.OlItemType.olTaskItem);
			weekly.Subject = "Report";
			weekly.StartDate = new DateTime(2026, 12, 14, 9, 0, 0);
			weekly.DueDate = new DateTime(2026, 12, 14, 17, 0, 0);
			Outlook.RecurrencePattern pattern = weekly.GetRecurrencePattern();
			pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
			pattern.Interval = 2;
			pattern.DayOfWeekMask = Outlook.OlDaysOfWeek.olMonday | Outlook.OlDaysOfWeek.olThursday;
			weekly.Save();
			Outlook.TaskItem someday = (Outlook.TaskItem)folder.Items.Add(Outlook.OlItemType.olTaskItem);
			someday.Subject = "Someday";
			someday.Save();
			Outlook.TaskItem overdue = (Outlook.TaskItem)folder.Items.Add(Outlook.OlItemType.olTaskItem);
			overdue.Subject = "Overdue";
			overdue.DueDate = new DateTime(2020, 1, 6, 17, 0, 0);
			overdue.Save();
			Sync();

			Connector phone = Login(User, "phone");
			foreach (string url in List(phone, Tasks))
				Put(phone, url, "<task><subject>" + Get(phone, url).Split(new string[] { "<subject>" }, StringSplitOptions.None)[1].Split('<')[0] + " 2</subject></task>");
			Sync();
			Outlook.TaskItem[] tasks = ItemsOf<Outlook.TaskItem>(folder);
			Assert.Equal(3, tasks.Length);
			Assert.Equal(new DateTime(2020, 1, 6, 17, 0, 0), tasks.Single(t => t.Subject == "Overdue 2").DueDate);
			weekly = tasks.Single(t => t.Subject == "Report 2");
			Assert.Equal(new DateTime(2026, 12, 14, 17, 0, 0), weekly.DueDate);
			Assert.True(weekly.IsRecurring);
			Assert.Equal(Outlook.OlRecurrenceType.olRecursWeekly, weekly.GetRecurrencePattern().RecurrenceType);
			Assert.Equal(2, weekly.GetRecurrencePattern().Interval);
			Assert.Equal(Outlook.OlDaysOfWeek.olMonday | Outlook.OlDaysOfWeek.olThursday, weekly.GetRecurrencePattern().DayOfWeekMask);
			someday = tasks.Single(t => t.Subject == "Someday 2");
			// A task saved without a due date must read back with exactly this OLE date value.
			Assert.Equal(949998, someday.DueDate.ToOADate());
		}

		[Fact]
		public void AppointmentsWithARecurrenceSyncBothWays()
		{
			Start(User);
			Outlook.MAPIFolder folder = Link(Calendar);
			Outlook.AppointmentItem meeting = (Outlook.AppointmentItem)folder.Items.Add(Outlook.OlItemType.olAppointmentItem);
			meeting.Subject = "Stand-up";
			meeting.Location = "Room 1";
			meeting.Start = new DateTime(2026, 12, 14, 9, 30, 0);
			meeting.Duration = 15;
			Outlook.RecurrencePattern pattern = meeting.GetRecurrencePattern();
			pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursMonthNth;
			pattern.Interval = 1;
			pattern.Instance = 2;
			pattern.DayOfWeekMask = Outlook.OlDaysOfWeek.olMonday;
			pattern.PatternEndDate = new DateTime(2027, 1, 31);
			meeting.Save();
			Sync();

			Connector phone = Login(User, "phone");
			string url = List(phone, Calendar).Single();
			// Duration goes to the server in seconds, so 15 minutes is sent as 900.
			Assert.Contains("<duration>900</duration>", Get(phone, url));
			// The put carries only a new subject, and location, start, duration and the monthly
			// rule must survive the next sync.
			Put(phone, url, "<event><subject>Daily stand-up</subject></event>");
			Sync();
			meeting = ItemsOf<Outlook.AppointmentItem>(folder).Single();
			Assert.Equal("Daily stand-up", meeting.Subject);
			Assert.Equal("Room 1", meeting.Location);
			Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0), meeting.Start);
			Assert.Equal(15, meeting.Duration);
			Assert.Equal(Outlook.OlRecurrenceType.olRecursMonthNth, meeting.GetRecurrencePattern().RecurrenceType);
			Assert.Equal(2, meeting.GetRecurrencePattern().Instance);
			Assert.Equal(Outlook.OlDaysOfWeek.olMonday, meeting.GetRecurrencePattern().DayOfWeekMask);
			Assert.Equal(new DateTime(2027, 1, 31), meeting.GetRecurrencePattern().PatternEndDate);
		}

		[Fact]
		public void NotesSyncBothWays()
		{
			Start(User);
			Connector phone = Login(User, "phone");
			Put(phone, Notes + "/*", "<note><subject>Shopping</subject><body>milk\nbread</body></note>");
			Outlook.MAPIFolder folder = Link(Notes);
			// The server's subject becomes the note's first line, with the server body below it.
			Assert.Equal("Shopping\nmilk\nbread", ItemsOf<Outlook.NoteItem>(folder).Single().Body);

			Outlook.NoteItem idea = (Outlook.NoteItem)folder.Items.Add(Outlook.OlItemType.olNoteItem);
			idea.Body = "Idea\nwrite it down";
			idea.Save();
			Sync();
			string url = List(phone, Notes).Single(u => Get(phone, u).Contains("<subject>Idea</subject>"));
			// Going up, the first line of the note becomes the subject and the rest the body,
			// which the server returns Base64 encoded.
			Assert.Contains("<body>" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("write it down")) + "</body>", Get(phone, url));
			// A further sync must not add a copy of either note.
			Sync();
			Assert.Equal(2, folder.Items.Count);
		}

		[Fact]
		public void ChangesAndDeletionsFollowTheOtherSide()
		{
			Start(User);
			Connector phone = Login(User, "phone");
			string jane = Put(phone, Contacts + "/*", "<contact><cn>Jane</cn></contact>");
			string bob = Put(phone, Contacts + "/*", "<contact><cn>Bob</cn></contact>");
			Outlook.MAPIFolder folder = Link(Contacts);
			Outlook.ContactItem local = ItemsOf<Outlook.ContactItem>(folder).Single(c => c.FileAs == "Jane");
			local.MobileTelephoneNumber = "555 1";
			local.Save();
			// One change is made on each side between syncs: the Outlook edit goes up, and the
			// server edit comes down.
			Put(phone, bob, "<contact><mobile>555 2</mobile></contact>");
			Sync();
			Assert.Contains("<mobile>555 1</mobile>", Get(phone, jane));
			Assert.Equal("555 2", ItemsOf<Outlook.ContactItem>(folder).Single(c => c.FileAs == "Bob").MobileTelephoneNumber);

			// A deletion in Outlook deletes the server item at the next sync. A deletion on the
			// server removes the Outlook item by notification alone, with no Sync called.
			ItemsOf<Outlook.ContactItem>(folder).Single(c => c.FileAs == "Jane").Delete();
			Sync();
			Assert.Equal(new string[] { bob }, List(phone, Contacts));
			Assert.True(phone.Delete(bob));
			Pump(() => folder.Items.Count == 0);
		}

		[Fact]
		public void WithoutWriteAndDeleteRightsTheServerWins()
		{
			Start(User);
			Connector friend = Login(Friend, "phone");
			// The other account writes to its own calendar, which the user links without write and
			// delete rights.
			Put(friend, "friend.test0.mail.example.calendar/*", "<event><subject>Party</subject><start>2026-12-24T20:00:00</start><duration>7200</duration></event>");
			Outlook.MAPIFolder folder = Link("friend.test0.mail.example.calendar");
			Outlook.AppointmentItem party = ItemsOf<Outlook.AppointmentItem>(folder).Single();
			// 7200 seconds from the server become 120 minutes in Outlook.
			Assert.Equal(120, party.Duration);
			Outlook.AppointmentItem mine = (Outlook.AppointmentItem)folder.Items.Add(Outlook.OlItemType.olAppointmentItem);
			mine.Subject = "Mine";
			mine.Save();
			party.Delete();
			// The sync undoes the local add and delete, so only the server's item is left on both
			// sides.
			Sync();
			Assert.Equal("Party", ItemsOf<Outlook.AppointmentItem>(folder).Single().Subject);
			Assert.Single(List(friend, "friend.test0.mail.example.calendar"));
		}

		[Fact]
		public void AnItemSavedInTheShownFolderMakesItSync()
		{
			Start(User);
			Outlook.MAPIFolder folder = Link(Notes);
			Connector phone = Login(User, "phone");
			// With the linked folder shown in the active explorer, saving an item uploads it
			// without Sync; the pump waits for the server to list it.
			app.ActiveExplorer().CurrentFolder = folder;
			Outlook.NoteItem note = (Outlook.NoteItem)folder.Items.Add(Outlook.OlItemType.olNoteItem);
			note.Body = "Call back";
			note.Save();
			Pump(() => List(phone, Notes).Length == 1);
		}

		[Fact]
		public void SynchronizeBringsNewServerItemsAndOnlyARemovalNotificationDeletesThem()
		{
			Start(User);
			Outlook.MAPIFolder folder = Link(Contacts);
			Connector phone = Login(User, "phone");
			string url = Put(phone, Contacts + "/*", "<contact><cn>Jane</cn></contact>");
			Sync();
			// The sync pulls down the item put from the phone.
			Assert.Equal(1, folder.Items.Count);
			// A read elsewhere is told too; the second pass starts after the first has taken it in.
			Get(phone, url);
			Sync();
			Sync();
			Assert.Equal(1, folder.Items.Count);
			// Only the server's removal notification deletes the local copy.
			Assert.True(phone.Delete(url));
			Pump(() => folder.Items.Count == 0);
		}

		[Fact]
		public void DisconnectGoesOfflineAndConnectAsksAgain()
		{
			Start(User);
			Button toggle = Find<Button>(PaneForm(), "btnConnectToggle");
			Pump(() => toggle.Text == "Disconnect");
			Connector phone = Login(User, "phone");
			toggle.PerformClick();
			// Disconnecting logs the add-in out. Another client of the same user gets a connection
			// change whose url is the user and whose status is 0.
			Notification n = WaitFor(phone, Notification.CALLBACKTYPE.kMapiServerConnectionChange);
			Assert.Equal(User, n.Url);
			Assert.Equal(0, n.Status);
			Pump(() => toggle.Text == "Connect");
			toggle.PerformClick();
			// Connect opens the connect dialog on the add-in's thread, where it is filled in and
			// confirmed.
			Answer("LanvoLin - Connect", f => Fill(f, User));
			Pump(() => toggle.Text == "Disconnect");
		}

		[Fact]
		public void AChangedAccountResetsPublicAndTheCache()
		{
			Start(User);
			Connector friend = Login(Friend, "phone");
			Put(friend, "friend.test0.mail.example.addressbook/*", "<contact><cn>Jane</cn></contact>");
			Assert.Equal("Contacts [friend]", Link("friend.test0.mail.example.addressbook").Name);
			Outlook.MAPIFolder old = Public();

			Button toggle = Find<Button>(PaneForm(), "btnConnectToggle");
			Pump(() => toggle.Text == "Disconnect");
			toggle.PerformClick();
			Pump(() => toggle.Text == "Connect");
			// Version is removed so that its return marks the first pass after reconnecting. The
			// account change brings up a further box, which is accepted before Public is rebuilt
			// empty.
			Settings().DeleteValue("Version");
			toggle.PerformClick();
			Answer("LanvoLin - Connect", f => Fill(f, Friend));
			Answer("LanvoLin", f => f.DialogResult = DialogResult.OK);
			// The first pass after the reset writes the version again.
			Pump(() => Settings().GetValue("Version") != null);
			Assert.NotSame(old, Public());
			Assert.Equal(0, Public().Folders.Count);

			Outlook.MAPIFolder folder = Link("friend.test0.mail.example.addressbook");
			// Linked from its owner's account, the folder has no bracketed name, and the item
			// comes back without a second copy on the server.
			Assert.Equal("Contacts", folder.Name);
			Assert.Equal("Jane", ItemsOf<Outlook.ContactItem>(folder).Single().FileAs);
			Assert.Single(List(friend, "friend.test0.mail.example.addressbook"));
		}

		[Fact]
		public void ASecondStartSyncsWithoutDuplicates()
		{
			Start(User);
			Connector phone = Login(User, "phone");
			Put(phone, Contacts + "/*", "<contact><cn>Jane</cn></contact>");
			Outlook.MAPIFolder folder = Link(Contacts);
			Outlook.ContactItem bob = (Outlook.ContactItem)folder.Items.Add(Outlook.OlItemType.olContactItem);
			bob.FileAs = "Bob";
			bob.Save();
			Sync();
			// The restart keeps the registry settings, so the linked folder is reused and two
			// syncs add no duplicate on either side.
			Restart();
			Pump(() => Folders().Length == 16);
			Sync();
			Sync();
			Assert.Equal(2, folder.Items.Count);
			Assert.Equal(2, List(phone, Contacts).Length);

			// A start after a version change resets; linking the Contacts again pulls both back.
			Settings().SetValue("Version", "1.0.0");
			Restart();
			// The version change makes the add-in ask before resetting; accepting lets the pass go
			// on.
			Answer("LanvoLin", f => f.DialogResult = DialogResult.OK);
			folder = Link(Contacts);
			Assert.Equal(2, folder.Items.Count);
			Assert.Equal(2, List(phone, Contacts).Length);
		}

		[Fact]
		public void AShutdownThatOutlastsItsWaitStillLogsOut()
		{
			Start(User);
			// A pass that ends writes the version, so the old one is set once a pass is over.
			Sync();
			Settings().SetValue("Version", "1.0.0");
			Restart();
			// The worker waits on the version box past the ten seconds that the shutdown waits.
			Pump(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "LanvoLin" && f.Visible));
			Connector phone = Login(User, "phone");
			// Shutdown begins while the worker still waits on that box, and answering it only
			// afterwards lets the reset go ahead.
			module.OnBeginShutdown();
			Answer("LanvoLin", f => f.DialogResult = DialogResult.OK);
			// The reset logs in again, then the worker stops.
			Assert.Equal(0, WaitFor(phone, Notification.CALLBACKTYPE.kMapiServerConnectionChange).Status);
			Assert.Equal(1, WaitFor(phone, Notification.CALLBACKTYPE.kMapiServerConnectionChange).Status);
			Assert.Equal(0, WaitFor(phone, Notification.CALLBACKTYPE.kMapiServerConnectionChange).Status);
		}

		protected void Restart()
		{
			module.OnBeginShutdown();
			foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
				f.Close();
			Start(User);
		}
	}
}
