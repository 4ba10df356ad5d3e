/*
 * Outlook add-in that runs a CFTGate in the background and tells it which folders have changed.
 * Startup complete creates the gate, calls Start with the Outlook application, and launches a
 * worker thread. The worker calls Init, then Run every half second until MustShutdown, then Stop.
 * Begin-shutdown signals the gate and waits for that thread. Each explorer view switch attaches
 * item events to the folder now shown, and those events pass the folder's EntryID to the gate.
 * COutlookItems steps through an Items collection and dispatches on the parent folder's default
 * item type.
 */
using System;
using AddinExpress.OL;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using FenveRen.Utilities;

namespace FenveRen.OutlookConnector
{
	/// <summary>
	/// Handles add, change and remove events for the one folder it was connected to. The item is
	/// never inspected; each event forwards only that folder's EntryID through the running
	/// AddinModule.
	/// </summary>
	public class OutlookItemsEvents : AddinExpress.MSO.ADXOutlookItemsEvents
	{

		public OutlookItemsEvents( AddinExpress.MSO.ADXAddinModule module ) : base(module)
		{
		}
		public override void ProcessItemAdd(object item)
		{
			Outlook.MAPIFolder folder = (Outlook.MAPIFolder)this.FolderObj;
			AddinModule addin = (AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			addin.OutlookItemsUpdate(folder.EntryID) ;
			Trace.WriteLine("Item added");
		}
		public override void ProcessItemChange(object item)
		{
			Outlook.MAPIFolder folder = (Outlook.MAPIFolder)this.FolderObj;
			AddinModule addin = (AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			addin.OutlookItemsUpdate(folder.EntryID) ;
			Trace.WriteLine("Item changed");
		}
		public override void ProcessItemRemove()
		{
			Outlook.MAPIFolder folder = (Outlook.MAPIFolder)this.FolderObj;
			AddinModule addin = (AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			addin.OutlookItemsUpdate(folder.EntryID) ;
			Trace.WriteLine("Item removed");
		}
	}

	/// <summary>
	/// Cursor over an Outlook Items collection, with its item type fixed once from the parent
	/// folder's DefaultItemType. Only appointment, contact, task and note types are handled. For
	/// any other type, MoveToDefault and Delete do nothing, EntryId returns null, and
	/// LastModificationTime returns the OLE zero date, 30 December 1899.
	/// </summary>
	internal class COutlookItems
	{
		private Outlook._Application		m_Outlook=null;
		private Outlook.OlItemType			m_Type;
		private object						m_Item=null;
		private Outlook.Items				m_Items=null;
		public COutlookItems(Outlook.Items Items,Outlook._Application Outlook)
		{
			m_Outlook=Outlook;
			m_Items=Items;
			Outlook.MAPIFolder folder = (Outlook.MAPIFolder)((Outlook._Items)Items).Parent;
			m_Type=folder.DefaultItemType;
		}
		/// <summary>
		/// Releases the current item and the collection when the object is finalized.
		/// </summary>
		~COutlookItems()
		{
			if(m_Item!=null)
				System.Runtime.InteropServices.Marshal.ReleaseComObject(m_Item);
			if(m_Items!=null)
				System.Runtime.InteropServices.Marshal.ReleaseComObject(m_Items);

		}
		public Outlook.Items Items()
		{
			return m_Items;
		}
		public object Item()
		{
			return m_Item;
		}
		public Outlook.OlItemType Type()
		{
			return m_Type;
		}
		/// <summary>
		/// These accessors cast the current item directly, so they throw if it is of another kind,
		/// such as a mail item. They return null when no item is current.
		/// </summary>
		public Outlook.NoteItem NoteItem()
		{
			return (Outlook.NoteItem)m_Item;
		}
		public Outlook.TaskItem TaskItem()
		{
			return (Outlook.TaskItem)m_Item;
		}
		public Outlook.ContactItem ContactItem()
		{
			return (Outlook.ContactItem)m_Item;
		}
		public Outlook.AppointmentItem AppointmentItem()
		{
			return (Outlook.AppointmentItem)m_Item;
		}
		/// <summary>
		/// Starts iteration and must come before Next. It returns false on an empty collection and
		/// leaves m_Item null.
		/// </summary>
		public bool First()
		{
			m_Item=((Outlook._Items)m_Items).GetFirst();
			if(m_Item!=null)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Releases the previous item's COM wrapper before moving on, so any reference got from
		/// Item() or a typed accessor is unusable after this call. At the end of the collection it
		/// returns false and m_Item is null.
		/// </summary>
		public bool Next()
		{
			if(m_Item!=null)
				System.Runtime.InteropServices.Marshal.ReleaseComObject(m_Item);
			m_Item=((Outlook._Items)m_Items).GetNext();
			if(m_Item!=null)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Moves the current item to the store's default folder for its type; a contact, for
		/// example, goes to Contacts. The MAPI namespace is fetched anew on each call.
		/// </summary>
		public void MoveToDefault()
		{
			switch(m_Type)
			{
				case Outlook.OlItemType.olAppointmentItem:
					((Outlook._AppointmentItem)m_Item).Move(((Outlook._NameSpace)m_Outlook.GetNamespace("MAPI")).GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar));
					break;
				case Outlook.OlItemType.olContactItem:
					((Outlook._ContactItem)m_Item).Move(((Outlook._NameSpace)m_Outlook.GetNamespace("MAPI")).GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts));
					break;
				case Outlook.OlItemType.olTaskItem:
					((Outlook._TaskItem)m_Item).Move(((Outlook._NameSpace)m_Outlook.GetNamespace("MAPI")).GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks));
					break;
				case Outlook.OlItemType.olNoteItem:
					((Outlook._NoteItem)m_Item).Move(((Outlook._NameSpace)m_Outlook.GetNamespace("MAPI")).GetDefaultFolder(Outlook.OlDefaultFolders.olFolderNotes));
					break;
			}
		}
		public void Delete()
		{
			switch(m_Type)
			{
				case Outlook.OlItemType.olAppointmentItem:
					((Outlook._AppointmentItem)m_Item).Delete();
					break;
				case Outlook.OlItemType.olContactItem:
					((Outlook._ContactItem)m_Item).Delete();
					break;
				case Outlook.OlItemType.olTaskItem:
					((Outlook._TaskItem)m_Item).Delete();
					break;
				case Outlook.OlItemType.olNoteItem:
					((Outlook._NoteItem)m_Item).Delete();
					break;
			}
		}
		public string EntryId()
		{
			string result=null;
			switch(m_Type)
			{
				case Outlook.OlItemType.olAppointmentItem:
					result=((Outlook._AppointmentItem)m_Item).EntryID;
					break;
				case Outlook.OlItemType.olContactItem:
					result=((Outlook._ContactItem)m_Item).EntryID;
					break;
				case Outlook.OlItemType.olTaskItem:
					result=((Outlook._TaskItem)m_Item).EntryID;
					break;
				case Outlook.OlItemType.olNoteItem:
					result=((Outlook._NoteItem)m_Item).EntryID;
					break;
			}
			return result;
		}
		public DateTime LastModificationTime()
		{
			DateTime result=DateTime.FromOADate(0);
			switch(m_Type)
			{
				case Outlook.OlItemType.olAppointmentItem:
					result=((Outlook._AppointmentItem)m_Item).LastModificationTime;
					break;
				case Outlook.OlItemType.olContactItem:
					result=((Outlook._ContactItem)m_Item).LastModificationTime;
					break;
				case Outlook.OlItemType.olTaskItem:
					result=((Outlook._TaskItem)m_Item).LastModificationTime;
					break;
				case Outlook.OlItemType.olNoteItem:
					result=((Outlook._NoteItem)m_Item).LastModificationTime;
					break;
			}
			return result;
		}

	}

	/// <summary>
	/// The Guid and ProgId identify this COM class, which AddinRegister and AddinUnregister
	/// register and remove.
	/// </summary>
	[Guid("20929D2F-48BC-499B-A97D-7D79339D3B85")]
	[ProgId("LanvoLin.AddinModule")]
	public class AddinModule : AddinExpress.MSO.ADXAddinModule
	{
		public AddinModule()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Designer setup: wires the explorer events, adds the form item to the forms manager, and
		/// sets a placeholder folder path that OnInit replaces.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
			this.adxOlFormsManager1 = new AddinExpress.OL.ADXOlFormsManager(this.components);
			this.adxOlFormsCollectionItem1 = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
			// 
			// adxOutlookEvents
			// 
			this.adxOutlookEvents.ExplorerViewSwitch += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.OnFolderChange);
			this.adxOutlookEvents.CommandBarsUpdate += new System.EventHandler(this.OnCommandBarsUpdate);
			this.adxOutlookEvents.ExplorerSelectionChange += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.OnSelectionChange);
			// 
			// adxOlFormsManager1
			// 
			this.adxOlFormsManager1.Items.Add(this.adxOlFormsCollectionItem1);
			this.adxOlFormsManager1.OnInitialize += new AddinExpress.OL.ADXOlFormsManager.OnComponentInitialize_EventHandler(this.OnInit);
			this.adxOlFormsManager1.SetOwner(this);
			// 
			// adxOlFormsCollectionItem1
			// 
			this.adxOlFormsCollectionItem1.Cached = AddinExpress.OL.ADXOlCachingStrategy.OneInstanceForAllFolders;
			this.adxOlFormsCollectionItem1.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.WebViewPane;
			this.adxOlFormsCollectionItem1.FolderName = "Personal Folders\\Public";
			this.adxOlFormsCollectionItem1.FormClassName = "FenveRen.OutlookConnector.PublicFolderForm";
			// 
			// AddinModule
			// 
			this.AddinName = "LanvoLin";
			this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
			this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.OnBeginShutdown);
			this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.OnStartupComplete);

		}

		/// <summary>
		/// Creates the container on first request if InitializeComponent has not already made one.
		/// </summary>
		public override System.ComponentModel.IContainer GetContainer()
		{
			if (components == null)
				components = new System.ComponentModel.Container();
			return components;
		}

		[ComRegisterFunction()]
		public static void AddinRegister(Type t)
		{
			AddinExpress.MSO.ADXAddinModule.ADXRegister(t);
		}

		[ComUnregisterFunction()]
		public static void AddinUnregister(Type t)
		{
			AddinExpress.MSO.ADXAddinModule.ADXUnregister(t);
		}

		public override void UninstallControls()
		{
			base.UninstallControls();
		}

		// our code

		static CFTGate m_FenveRen;
		Thread m_Thread;

		public Outlook._Application OutlookApp
		{
			get
			{
				return HostApplication as Outlook._Application;
			}
		}

		/// <summary>
		/// The gate is started on Outlook's thread before the worker begins. Any exception is shown
		/// in a message box and does not reach Outlook.
		/// </summary>
		private void OnStartupComplete(object sender, EventArgs e)
		{
			// m_FenveRen is static because the static ThreadProc reads it; it holds one instance
			// per process.
			m_FenveRen = new CFTGate();
			try
			{
				if (m_FenveRen != null)
				{
					m_FenveRen.Start(OutlookApp);
					m_Thread = new Thread(new ThreadStart(ThreadProc));
					m_Thread.Start();
				}
			}
			catch (Exception E)
			{
				MessageBox.Show(E.ToString(), "Exception in OnStartupComplete");
			}
		}

		/// <summary>
		/// Order matters here: signal the gate, wait for the worker, then drop the static
		/// reference. The two collect-and-wait rounds run pending finalizers, such as
		/// COutlookItems' COM releases. The second round also handles objects freed by the first
		/// round's finalizers.
		/// </summary>
		private void OnBeginShutdown(object sender, EventArgs e)
		{
			Trace.WriteLine("Begin Shutdown");

			if (m_FenveRen != null)
			{
				m_FenveRen.Shutdown();
				if (m_Thread != null)
				{
					// Join gives up after 10 seconds while the worker may still be running; the
					// worker keeps its own gate reference.
					m_Thread.Join(10000);
					Trace.WriteLine("Join has exited");
				}
				
				m_FenveRen = null;
			}
			
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			
			Trace.WriteLine("Outlook connector: shut down");
		}
		
		/// <summary>
		/// Returns false before startup and after shutdown, when m_FenveRen is null.
		/// </summary>
		public bool isOnline()
		{
			if (m_FenveRen == null)
				return false;
			return m_FenveRen.isOnline();
		}

		/// <summary>
		/// Reset through isSyncing use m_FenveRen without a null check, so they may only be called
		/// between startup and shutdown.
		/// </summary>
		public void Reset()
		{
			m_FenveRen.Reset();
		}
		public void Disconnect()
		{
			m_FenveRen.Disconnect();
		}

		public void Connect()
		{
			m_FenveRen.Connect();
		}

		public void PropertiesUpdated()
		{
			m_FenveRen.PropertiesUpdated();
		}

		public void OutlookItemsUpdate(string FolderId)
		{
			m_FenveRen.OutlookItemsUpdate(FolderId);
		}

		public void DoRefresh()
		{
			m_FenveRen.Resync();
		}

		public bool isSyncing()
		{
			return m_FenveRen.isSyncing();
		}

		AddinExpress.MSO.ADXOutlookAppEvents adxOutlookEvents;
		
		AddinExpress.OL.ADXOlFormsManager adxOlFormsManager1;
		AddinExpress.OL.ADXOlFormsCollectionItem adxOlFormsCollectionItem1;
		
		System.ComponentModel.IContainer components;

		/// <summary>
		/// Waits 2 seconds before Init. If Init returns false, neither the loop nor Stop runs.
		/// MustShutdown is checked before and after each Run, so a shutdown signal stops the loop
		/// after at most the current sleep or Run.
		/// </summary>
		private static void ThreadProc()
		{
			// The worker keeps its own reference, since OnBeginShutdown drops the static one when
			// a pass outlasts its wait.
			CFTGate gate = m_FenveRen;
			Thread.Sleep(2000);
			try
			{
				Trace.WriteLine("Service Thread Started");
				if (gate.Init())
				{
					while (!gate.MustShutdown())
					{
						Thread.Sleep(500);
						if (gate.MustShutdown())
							break;
						try
						{
							// An exception from Run is shown and the loop continues. An exception
							// from Init, MustShutdown or Stop ends the thread through the outer
							// handler.
							gate.Run();
						}
						catch (Exception E)
						{
							// The message box blocks this worker until it is dismissed, delaying
							// the next Run and any shutdown.
							MessageBox.Show(E.ToString(), "Exception in run()");
						}
						if (gate.MustShutdown())
							break;
					}
					gate.Stop();
				}
				Trace.WriteLine("Service Thread Stopped");
			}
			catch (Exception E)
			{
				MessageBox.Show(E.ToString(), "Exception in thread proc");
			}
		}

		/// <summary>
		/// Holds the single active folder-events connection, replaced on each view switch.
		/// </summary>
		OutlookItemsEvents m_ItemsEvents;

		private void OnFolderChange(object sender, object explorer)
		{
			// Each view switch builds a new events object for the folder now shown, after the one
			// for the folder shown before lets go of it.
			if (m_ItemsEvents != null)
				m_ItemsEvents.RemoveConnection();
			m_ItemsEvents = new OutlookItemsEvents(this);
			m_ItemsEvents.ConnectTo(
			((Outlook._Explorer)OutlookApp.ActiveExplorer()).CurrentFolder,
			true, true);
		}

		/// <summary>
		/// Asks for an update of the current folder only when nothing is selected and the folder
		/// holds no items. Any exception is swallowed, including a null-reference one from
		/// OutlookItemsUpdate when the gate is absent.
		/// </summary>
		private void OnSelectionChange(object sender, object explorer)
		{
			try
			{
				Outlook.Selection sel = ((Outlook._Explorer)OutlookApp.ActiveExplorer()).Selection;
				if (sel.Count == 0 &&
				((Outlook._Explorer)OutlookApp.ActiveExplorer()).CurrentFolder.Items.Count == 0)
					OutlookItemsUpdate(((Outlook._Explorer)OutlookApp.ActiveExplorer()).CurrentFolder.EntryID);
			}
			catch { }
		}

		private void OnCommandBarsUpdate(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Returns the name of the Inbox's parent folder, or an empty string when it cannot be
		/// reached. The folder object is released either way.
		/// </summary>
		private static string GetPersonalFoldersFolderName(Outlook._Application OutlookApplication)
		{
			Outlook.MAPIFolder MAPIFolder = GetPersonalFoldersFolder(OutlookApplication);
			try
			{
				if (MAPIFolder != null)
					return MAPIFolder.Name;
			}
			finally
			{
				if (MAPIFolder != null)
				{
					Marshal.ReleaseComObject(MAPIFolder);
					MAPIFolder = null;
				}
			}
			return string.Empty;
		}

		private static Outlook.MAPIFolder GetInboxFolder(Outlook._Application OutlookApplication)
		{
			try
			{
				return GetDefaultFolder(OutlookApplication, Outlook.OlDefaultFolders.olFolderInbox);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The Inbox's parent is taken as the store's root folder. The Inbox wrapper is released in
		/// finally, but the returned parent is left for the caller to release.
		/// </summary>
		private static Outlook.MAPIFolder GetPersonalFoldersFolder(Outlook._Application OutlookApplication)
		{
			Outlook.MAPIFolder MAPIFolder = GetInboxFolder(OutlookApplication);
			try
			{
				if (MAPIFolder != null)
					return MAPIFolder.Parent as Outlook.MAPIFolder;
			}
			finally
			{
				if (MAPIFolder != null)
				{
					Marshal.ReleaseComObject(MAPIFolder);
					MAPIFolder = null;
				}
			}
			return null;
		}

		/// <summary>
		/// Any exception gives null. The namespace is released in finally, after the default folder
		/// has already been fetched.
		/// </summary>
		private static Outlook.MAPIFolder GetDefaultFolder(Outlook._Application OutlookApplication, 
			Outlook.OlDefaultFolders DefaultFolder)
		{
			Outlook.NameSpace MAPINamespace = null;
			try
			{
				MAPINamespace = OutlookApplication.GetNamespace("MAPI");
				if (MAPINamespace == null)
					return null;
				return MAPINamespace.GetDefaultFolder(DefaultFolder);
			}
			catch
			{
				return null;
			}
			finally
			{
				if (MAPINamespace != null)
				{
					Marshal.ReleaseComObject(MAPINamespace);
					MAPINamespace = null;
				}
			}
		}

		private string GetMyDestinationFolderName()
		{
			return "Public";
		}

		/// <summary>
		/// A root folder named "Personal Folders" gives "Personal Folders\Public". If the root
		/// cannot be found, the result is "\Public".
		/// </summary>
		private string GetFullFolderName()
		{
			return (GetPersonalFoldersFolderName(this.OutlookApp) + "\\" + GetMyDestinationFolderName());
		}

		/// <summary>
		/// Replaces the designer's fixed path with one built from the actual root folder name,
		/// before the forms manager matches folders.
		/// </summary>
		private void OnInit()
		{
			adxOlFormsCollectionItem1.FolderName = GetFullFolderName();
		}
	}
}
