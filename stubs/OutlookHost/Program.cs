// The short example that does Outlook's part for the add-in, with the Outlook stand-in: it
// registers the built add-in, loads it by its ProgId, starts it, opens the Public folder in the
// explorer so that the add-in's pane shows, and shuts the add-in down when that window closes.
// It is not Outlook.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
	public static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			ADXAddinModule module = Start(new Outlook.Application(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenveRenOutlookConnector.dll"));
			System.Windows.Forms.Application.Run(System.Windows.Forms.Application.OpenForms.OfType<AddinExpress.OL.ADXOlForm>().First());
			module.OnBeginShutdown();
		}

		public static ADXAddinModule Start(Outlook.Application App, string AddinPath)
		{
			// Registers the add-in through its own register function, as regasm does.
			foreach (Type t in Assembly.LoadFrom(AddinPath).GetTypes())
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
					if (m.IsDefined(typeof(ComRegisterFunctionAttribute), false))
						m.Invoke(null, new object[] { t });
			ADXAddinModule module = ADXAddinModule.Load("LanvoLin.AddinModule");
			module.OnConnection(App);
			module.OnStartupComplete();
			Outlook.Folders folders = ((Outlook.MAPIFolder)App.GetNamespace("MAPI").GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Parent).Folders;
			Outlook.MAPIFolder folder = folders.GetFirst();
			while (folder.Name != "Public")
				folder = folders.GetNext();
			App.ActiveExplorer().CurrentFolder = folder;
			return module;
		}
	}
}
