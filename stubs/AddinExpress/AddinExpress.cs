// Stand-in for the parts of Add-in Express that the add-in calls, which can't be had here: the
// add-in module with its registration and start-up events, the Outlook application and items
// events, and the forms manager that shows a form for a folder. The host (stubs/OutlookHost)
// plays Outlook's part. It is not Add-in Express.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
	public enum ADXOfficeHostApp { ohaOutlook }
	public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
	public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);

	public class ADXAddinModule : Component
	{
		private const string AddinsKey = "Software\\Microsoft\\Office\\Outlook\\Addins\\";
		public static ADXAddinModule CurrentInstance { get; private set; }
		public object HostApplication { get; private set; }
		public string AddinName { get; set; }
		public ADXOfficeHostApp SupportedApps { get; set; }
		public event ADXEvents_EventHandler AddinStartupComplete, AddinBeginShutdown;

		public virtual IContainer GetContainer()
		{
			return null;
		}

		public virtual void UninstallControls()
		{
		}

		private static string ProgId(Type t)
		{
			return ((ProgIdAttribute)t.GetCustomAttributes(typeof(ProgIdAttribute), false)[0]).Value;
		}

		/// <summary>
		/// Records the add-in under its ProgId with the assembly and type that the host loads.
		/// </summary>
		public static void ADXRegister(Type t)
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(AddinsKey + ProgId(t));
			key.SetValue("Assembly", t.Assembly.Location);
			key.SetValue("Type", t.FullName);
			key.SetValue("LoadBehavior", 3);
		}

		public static void ADXUnregister(Type t)
		{
			Registry.CurrentUser.DeleteSubKeyTree(AddinsKey + ProgId(t), false);
		}

		/// <summary>
		/// The host's side: makes the add-in registered under ProgId.
		/// </summary>
		public static ADXAddinModule Load(string ProgId)
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey(AddinsKey + ProgId);
			Type t = Assembly.LoadFrom((string)key.GetValue("Assembly")).GetType((string)key.GetValue("Type"));
			return (ADXAddinModule)Activator.CreateInstance(t);
		}

		/// <summary>
		/// The host hands over its application; the module's components hook its explorer.
		/// </summary>
		public void OnConnection(Outlook._Application Application)
		{
			CurrentInstance = this;
			HostApplication = Application;
			foreach (IComponent c in GetContainer().Components)
			{
				if (c is ADXOutlookAppEvents)
					((ADXOutlookAppEvents)c).Hook(Application.ActiveExplorer());
				if (c is AddinExpress.OL.ADXOlFormsManager)
					((AddinExpress.OL.ADXOlFormsManager)c).Initialize(Application.ActiveExplorer());
			}
		}

		public void OnStartupComplete()
		{
			AddinStartupComplete?.Invoke(this, EventArgs.Empty);
		}

		public void OnBeginShutdown()
		{
			AddinBeginShutdown?.Invoke(this, EventArgs.Empty);
		}
	}

	public class ADXOutlookAppEvents : Component
	{
		public event ADXOlExplorer_EventHandler ExplorerViewSwitch, ExplorerSelectionChange;
		public event EventHandler CommandBarsUpdate;

		public ADXOutlookAppEvents(IContainer Container)
		{
			Container.Add(this);
		}

		internal void Hook(Outlook.Explorer Explorer)
		{
			Explorer.FolderSwitch += () =>
			{
				ExplorerViewSwitch?.Invoke(this, Explorer);
				CommandBarsUpdate?.Invoke(this, EventArgs.Empty);
			};
			Explorer.SelectionChange += () => ExplorerSelectionChange?.Invoke(this, Explorer);
		}
	}

	/// <summary>
	/// Passes the added, changed and removed items of one folder to the Process methods.
	/// </summary>
	public class ADXOutlookItemsEvents
	{
		public object FolderObj { get; private set; }

		public ADXOutlookItemsEvents(ADXAddinModule Module)
		{
		}

		public void ConnectTo(object Folder, bool EventClassReleasesComObject, bool Unused)
		{
			FolderObj = Folder;
			Outlook.Items items = ((Outlook.MAPIFolder)Folder).Items;
			items.ItemAdd += ProcessItemAdd;
			items.ItemChange += ProcessItemChange;
			items.ItemRemove += ProcessItemRemove;
		}

		public void RemoveConnection()
		{
			Outlook.Items items = ((Outlook.MAPIFolder)FolderObj).Items;
			items.ItemAdd -= ProcessItemAdd;
			items.ItemChange -= ProcessItemChange;
			items.ItemRemove -= ProcessItemRemove;
			FolderObj = null;
		}

		public virtual void ProcessItemAdd(object Item)
		{
		}

		public virtual void ProcessItemChange(object Item)
		{
		}

		public virtual void ProcessItemRemove()
		{
		}
	}
}

namespace AddinExpress.OL
{
	public enum ADXOlCachingStrategy { OneInstanceForAllFolders }
	public enum ADXOlExplorerLayout { WebViewPane }

	public class ADXOlFormsCollectionItem : Component
	{
		internal ADXOlForm Form;
		public ADXOlCachingStrategy Cached { get; set; }
		public ADXOlExplorerLayout ExplorerLayout { get; set; }
		public string FolderName { get; set; }
		public string FormClassName { get; set; }

		public ADXOlFormsCollectionItem(IContainer Container)
		{
			Container.Add(this);
		}
	}

	/// <summary>
	/// Shows an item's form while the explorer shows the folder whose path is the item's
	/// FolderName, and hides it otherwise; one form serves every time.
	/// </summary>
	public class ADXOlFormsManager : Component
	{
		public delegate void OnComponentInitialize_EventHandler();
		public event OnComponentInitialize_EventHandler OnInitialize;
		public List<ADXOlFormsCollectionItem> Items { get; } = new List<ADXOlFormsCollectionItem>();
		private AddinExpress.MSO.ADXAddinModule m_Owner;

		public ADXOlFormsManager(IContainer Container)
		{
			Container.Add(this);
		}

		public void SetOwner(AddinExpress.MSO.ADXAddinModule Owner)
		{
			m_Owner = Owner;
		}

		internal void Initialize(Outlook.Explorer Explorer)
		{
			OnInitialize?.Invoke();
			Explorer.FolderSwitch += () => Show(Explorer.CurrentFolder);
		}

		private void Show(Outlook.MAPIFolder Folder)
		{
			string path = Folder.Name;
			for (Outlook.MAPIFolder f = Folder.Parent as Outlook.MAPIFolder; f != null; f = f.Parent as Outlook.MAPIFolder)
				path = f.Name + "\\" + path;
			foreach (ADXOlFormsCollectionItem item in Items)
			{
				if (path != item.FolderName)
				{
					item.Form?.Hide();
					continue;
				}
				if (item.Form == null || item.Form.IsDisposed)
					item.Form = (ADXOlForm)Activator.CreateInstance(m_Owner.GetType().Assembly.GetType(item.FormClassName));
				item.Form.Show();
				item.Form.AfterFormShow();
			}
		}
	}

	public class ADXOlForm : Form
	{
		public delegate void AfterFormShow_EventHandler();
		public event AfterFormShow_EventHandler ADXAfterFormShow;

		internal void AfterFormShow()
		{
			ADXAfterFormShow?.Invoke();
		}
	}
}
