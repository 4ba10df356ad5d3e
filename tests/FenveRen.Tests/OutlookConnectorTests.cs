using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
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
		protected Outlook.Application app = new Outlook.Application();
		protected ADXAddinModule module;

		public OutlookConnectorTests()
		{
			Registry.CurrentUser.CreateSubKey("SOFTWARE").DeleteSubKeyTree("FenveRenTechnology", false);
			File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ftgoldada.dat");
		}

		public override void Dispose()
		{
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
			key.SetValue("Server", "127.0.0.1");
			key.SetValue("port", port);
			key.SetValue("UserName", user);
			key.SetValue("password", StringHandling.Encrypt("secret", "OutlookConnector"));
			module = OutlookHost.Program.Start(app, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenveRenOutlookConnector.dll"));
		}

		protected ListView Pane()
		{
			return Find<ListView>(Application.OpenForms.OfType<AddinExpress.OL.ADXOlForm>().First(), "listView1");
		}

		protected static string[] Folders()
		{
			return Settings().CreateSubKey("Folders").GetSubKeyNames();
		}

		[Fact]
		public void TheAddinLogsInWritesTheDirectoryAndThePaneListsIt()
		{
			Start(User);
			Pump(() => Folders().Length == 16);
			RegistryKey calendar = Settings().OpenSubKey("Folders\\friend.test0.mail.example.calendar");
			Assert.Equal((int)Outlook.OlDefaultFolders.olFolderCalendar, calendar.GetValue("Type"));
			Assert.Equal("Calendar", calendar.GetValue("Name"));
			Assert.Equal("friend", calendar.GetValue("Mailbox"));
			Find<Button>(Pane().Parent, "btnSync").PerformClick();
			Pump(() => Pane().Items.Count == 16);
			ListViewItem item = Pane().Items.Cast<ListViewItem>().First(i => (string)i.Tag == "friend.test0.mail.example.calendar");
			Assert.Equal(9, item.ImageIndex);
			Assert.Equal(Friend, item.SubItems[3].Text);
			Assert.Equal("Disconnect", Find<Button>(Pane().Parent, "btnConnectToggle").Text);
		}
	}
}
