using System;
using AddinExpress.OL;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace FenveRen.OutlookConnector
{
	/// <summary>
	/// Watches one Outlook folder's items; any add, change or remove makes the add-in update that
	/// folder, keyed by the folder's EntryID.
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
		/// <summary>
		/// No item is passed on removal, so only the folder's EntryID can be reported.
		/// </summary>
		public override void ProcessItemRemove()
		{
			Outlook.MAPIFolder folder = (Outlook.MAPIFolder)this.FolderObj;
			AddinModule addin = (AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			addin.OutlookItemsUpdate(folder.EntryID) ;
			Trace.WriteLine("Item removed");
		}
	}

	/// <summary>
	/// Cursor over one folder's Items collection; the item kind is fixed at construction from the
	/// folder's DefaultItemType and drives every type switch below.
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
		/// Releases the current item and the Items collection when the object is finalized, so a
		/// walk that stops early still lets go of both COM references.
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
		/// Must be called before Next; returns false on an empty folder, leaving Item null.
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
		/// Releases the previous item before advancing so a long walk does not hold one COM
		/// reference per item.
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
		/// Moves the current item to the mailbox's default folder for its kind; other item kinds
		/// are left untouched.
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
					// Notes are deleted right after the move, so the current item is also deleted
					// here.
					Delete();
					break;
			}
		}
		/// <summary>
		/// Only the four handled kinds are deleted; any other folder type does nothing.
		/// </summary>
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
		/// <summary>
		/// Returns null when the folder's item kind is not one of the four handled.
		/// </summary>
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
		/// <summary>
		/// Falls back to the OLE automation zero date for unhandled item kinds, so callers compare
		/// against that instead of null.
		/// </summary>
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
}
