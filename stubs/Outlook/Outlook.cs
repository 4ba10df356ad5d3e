// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), which can't be had
// here: an in-memory store whose root folder, "Personal Folders", holds the default folders,
// with only the types and members that the add-in calls. Each "_X" type holds the members and
// "X" derives from it, so that the add-in's casts between the two work. It is not Outlook.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using HarmonyLib;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Keeps folders and items as plain objects in memory, and its events fire synchronously on the
	/// calling thread inside Save, Delete, Move and the explorer's folder switch.
	/// </summary>
	public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3, olNoteItem = 5 }
	public enum OlDefaultFolders { olFolderInbox = 6, olFolderCalendar = 9, olFolderContacts = 10, olFolderNotes = 12, olFolderTasks = 13 }
	public enum OlTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskWaiting = 2, olTaskDeferred = 3, olTaskComplete = 4 }
	public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
	public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3 }
	public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursMonthNth = 3, olRecursYearly = 5, olRecursYearNth = 6 }
	[Flags]
	public enum OlDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }

	public class _Application
	{
		private NameSpace m_Session = new NameSpace();
		private Explorer m_Explorer = new Explorer();

		/// <summary>
		/// The Type argument is ignored and the same namespace comes back for any value, while
		/// Outlook supports only "MAPI".
		/// </summary>
		public NameSpace GetNamespace(string Type)
		{
			return m_Session;
		}

		public Explorer ActiveExplorer()
		{
			return m_Explorer;
		}
	}

	public class Application : _Application
	{
		// Mono's Marshal.ReleaseComObject throws for anything that is not a real COM object; the
		// add-in calls it on every Outlook object it lets go of, so this store's objects are let
		// through.
		static Application()
		{
			new Harmony("stubs.outlook").Patch(typeof(Marshal).GetMethod("ReleaseComObject"),
				new HarmonyMethod(typeof(Application).GetMethod("Release", BindingFlags.NonPublic | BindingFlags.Static)));
		}

		/// <summary>
		/// This is a Harmony prefix. For an object of this assembly it returns false, so Mono's
		/// ReleaseComObject is skipped and gives 0, where the real call gives the remaining
		/// reference count; for null or any other object the real call runs.
		/// </summary>
		static bool Release(object o, ref int __result)
		{
			__result = 0;
			return o == null || o.GetType().Assembly != typeof(Application).Assembly;
		}
	}

	public class _NameSpace
	{
		private Dictionary<OlDefaultFolders, MAPIFolder> m_Defaults = new Dictionary<OlDefaultFolders, MAPIFolder>();

		public _NameSpace()
		{
			MAPIFolder root = new MAPIFolder("Personal Folders", OlDefaultFolders.olFolderInbox, null);
			foreach (OlDefaultFolders f in new OlDefaultFolders[] { OlDefaultFolders.olFolderInbox, OlDefaultFolders.olFolderCalendar,
				OlDefaultFolders.olFolderContacts, OlDefaultFolders.olFolderTasks, OlDefaultFolders.olFolderNotes })
				m_Defaults[f] = root.Folders.Add(f.ToString().Substring(8), f);
		}

		public MAPIFolder GetDefaultFolder(OlDefaultFolders Folder)
		{
			return m_Defaults[Folder];
		}
	}

	public class NameSpace : _NameSpace { }

	public class _Explorer
	{
		private MAPIFolder m_Folder;
		public Selection Selection = new Selection();
		public event Action FolderSwitch, SelectionChange;

		/// <summary>
		/// Showing another folder clears the selection, as Outlook does.
		/// </summary>
		public MAPIFolder CurrentFolder
		{
			get { return m_Folder; }
			set
			{
				m_Folder = value;
				Selection.Count = 0;
				FolderSwitch?.Invoke();
				SelectionChange?.Invoke();
			}
		}
	}

	public class Explorer : _Explorer { }

	public class Selection
	{
		/// <summary>
		/// This count is settable and never filled, so a selection has a count but no items;
		/// Outlook's Selection.Count is read-only and counts the selected items.
		/// </summary>
		public int Count { get; set; }
	}

	/// <summary>
	/// A list walked with GetFirst and GetNext, with a cursor for each thread, as each of
	/// Outlook's callers gets its own collection; removing the current entry keeps the walk on the
	/// one after it.
	/// </summary>
	public class Walk<T> where T : class
	{
		internal List<T> m_List = new List<T>();
		private ThreadLocal<int> m_Cursor = new ThreadLocal<int>();

		public int Count { get { lock (m_List) return m_List.Count; } }

		public T GetFirst()
		{
			m_Cursor.Value = -1;
			return GetNext();
		}

		public T GetNext()
		{
			lock (m_List)
			{
				m_Cursor.Value++;
				return m_Cursor.Value < m_List.Count ? m_List[m_Cursor.Value] : null;
			}
		}

		internal void Append(T Entry)
		{
			lock (m_List)
				m_List.Add(Entry);
		}

		internal void Remove(T Entry)
		{
			lock (m_List)
			{
				int i = m_List.IndexOf(Entry);
				if (i == -1)
					return;
				m_List.RemoveAt(i);
				if (i <= m_Cursor.Value)
					m_Cursor.Value--;
			}
		}
	}

	public class _Folders : Walk<MAPIFolder>
	{
		private MAPIFolder m_Parent;

		internal _Folders(MAPIFolder Parent)
		{
			m_Parent = Parent;
		}

		public MAPIFolder Add(string Name, OlDefaultFolders Type)
		{
			MAPIFolder folder = new MAPIFolder(Name, Type, m_Parent);
			Append(folder);
			return folder;
		}
	}

	public class Folders : _Folders
	{
		internal Folders(MAPIFolder Parent) : base(Parent) { }
	}

	public class _MAPIFolder
	{
		public string Name { get; set; }
		public string EntryID { get; private set; }
		public OlItemType DefaultItemType { get; private set; }
		public Items Items { get; private set; }
		public Folders Folders { get; private set; }
		public object Parent { get; private set; }

		internal _MAPIFolder(string Name, OlDefaultFolders Type, MAPIFolder Parent)
		{
			this.Name = Name;
			EntryID = Guid.NewGuid().ToString("N").ToUpper();
			OlDefaultFolders[] kinds = { OlDefaultFolders.olFolderCalendar, OlDefaultFolders.olFolderContacts, OlDefaultFolders.olFolderTasks, OlDefaultFolders.olFolderNotes };
			OlItemType[] types = { OlItemType.olAppointmentItem, OlItemType.olContactItem, OlItemType.olTaskItem, OlItemType.olNoteItem };
			int i = Array.IndexOf(kinds, Type);
			DefaultItemType = i == -1 ? OlItemType.olMailItem : types[i];
			Items = new Items((MAPIFolder)this);
			Folders = new Folders((MAPIFolder)this);
			this.Parent = Parent;
		}

		public void Delete()
		{
			((MAPIFolder)Parent).Folders.Remove((MAPIFolder)this);
		}
	}

	public class MAPIFolder : _MAPIFolder
	{
		internal MAPIFolder(string Name, OlDefaultFolders Type, MAPIFolder Parent) : base(Name, Type, Parent) { }
	}

	public class _Items : Walk<object>
	{
		public object Parent { get; private set; }
		public event Action<object> ItemAdd, ItemChange;
		public event Action ItemRemove;

		internal _Items(MAPIFolder Parent)
		{
			this.Parent = Parent;
		}

		/// <summary>
		/// Makes a new item of the given kind; it joins the folder when it is first saved.
		/// </summary>
		public object Add(object Type)
		{
			OutlookItem item;
			switch ((OlItemType)Type)
			{
				case OlItemType.olAppointmentItem: item = new AppointmentItem(); break;
				case OlItemType.olContactItem: item = new ContactItem(); break;
				case OlItemType.olTaskItem: item = new TaskItem(); break;
				// Any other type, olMailItem included, gives a note here, where Outlook would make
				// a MailItem.
				default: item = new NoteItem(); break;
			}
			item.m_Folder = (MAPIFolder)Parent;
			return item;
		}

		internal void Saved(OutlookItem Item)
		{
			bool known;
			lock (m_List)
				known = m_List.Contains(Item);
			if (known)
				ItemChange?.Invoke(Item);
			else
			{
				Append(Item);
				ItemAdd?.Invoke(Item);
			}
		}

		internal void Removed(OutlookItem Item)
		{
			Remove(Item);
			ItemRemove?.Invoke();
		}
	}

	public class Items : _Items
	{
		internal Items(MAPIFolder Parent) : base(Parent) { }
	}

	/// <summary>
	/// What every kind of item has: an EntryID given at the first Save, LastModificationTime set
	/// by each Save, and Move and Delete.
	/// </summary>
	public abstract class OutlookItem
	{
		internal MAPIFolder m_Folder;
		public string EntryID { get; private set; }
		public DateTime LastModificationTime { get; private set; }
		public virtual string Subject { get; set; } = "";
		public string Body { get; set; } = "";
		public string Categories { get; set; } = "";

		public void Save()
		{
			if (EntryID == null)
				EntryID = Guid.NewGuid().ToString("N").ToUpper();
			LastModificationTime = DateTime.Now;
			m_Folder.Items.Saved(this);
		}

		/// <summary>
		/// Drops the item from its folder's list outright; Outlook moves a deleted item to the
		/// Deleted Items folder.
		/// </summary>
		public void Delete()
		{
			m_Folder.Items.Removed(this);
		}

		public object Move(MAPIFolder Folder)
		{
			Delete();
			m_Folder = Folder;
			Folder.Items.Saved(this);
			return this;
		}
	}

	public abstract class RecurringItem : OutlookItem
	{
		private RecurrencePattern m_Pattern;
		public bool ReminderSet { get; set; }
		public bool IsRecurring { get { return m_Pattern != null; } }

		public RecurrencePattern GetRecurrencePattern()
		{
			if (m_Pattern == null)
				m_Pattern = new RecurrencePattern();
			return m_Pattern;
		}

		public void ClearRecurrencePattern()
		{
			m_Pattern = null;
		}
	}

	public class RecurrencePattern
	{
		private DateTime m_End = DateTime.FromOADate(949998);
		private int m_Occurrences;
		public OlRecurrenceType RecurrenceType { get; set; } = OlRecurrenceType.olRecursWeekly;
		public int Interval { get; set; } = 1;
		public OlDaysOfWeek DayOfWeekMask { get; set; }
		public int DayOfMonth { get; set; }
		public int Instance { get; set; }
		public int MonthOfYear { get; set; }
		public DateTime StartTime { get; set; }
		/// <summary>
		/// Only setting PatternEndDate or Occurrences clears this, and nothing sets it back;
		/// Outlook's NoEndDate can be set directly.
		/// </summary>
		public bool NoEndDate { get; private set; } = true;
		public DateTime PatternEndDate { get { return m_End; } set { m_End = value; NoEndDate = false; } }
		public int Occurrences { get { return m_Occurrences; } set { m_Occurrences = value; NoEndDate = false; } }
	}

	public class _NoteItem : OutlookItem
	{
		/// <summary>
		/// A note's subject is the first line of its body.
		/// </summary>
		public override string Subject
		{
			get { return Body.Split('\n')[0].TrimEnd('\r'); }
			set { }
		}
	}

	public class NoteItem : _NoteItem { }

	public class _TaskItem : RecurringItem
	{
		public int PercentComplete { get; set; }
		public OlTaskStatus Status { get; set; }
		public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;
		// A new task has Outlook's "none" date for both.
		public DateTime StartDate { get; set; } = DateTime.FromOADate(949998);
		public DateTime DueDate { get; set; } = DateTime.FromOADate(949998);
	}

	public class TaskItem : _TaskItem { }

	public class _AppointmentItem : RecurringItem
	{
		public string Location { get; set; } = "";
		public OlBusyStatus BusyStatus { get; set; } = OlBusyStatus.olBusy;
		public int Duration { get; set; } = 30;
		public DateTime Start { get; set; } = DateTime.Now.Date.AddHours(DateTime.Now.Hour + 1);
		public bool AllDayEvent { get; set; }
	}

	public class AppointmentItem : _AppointmentItem { }

	public class _ContactItem : OutlookItem
	{
		public string Email1Address { get; set; } = "";
		public string FileAs { get; set; } = "";
		public string FirstName { get; set; } = "";
		public string LastName { get; set; } = "";
		public string Initials { get; set; } = "";
		public string Title { get; set; } = "";
		public string CompanyName { get; set; } = "";
		public string Department { get; set; } = "";
		public string BusinessFaxNumber { get; set; } = "";
		public string BusinessTelephoneNumber { get; set; } = "";
		public string BusinessAddress { get; set; } = "";
		public string BusinessAddressCity { get; set; } = "";
		public string BusinessAddressState { get; set; } = "";
		public string BusinessAddressCountry { get; set; } = "";
		public string BusinessAddressPostalCode { get; set; } = "";
		public string PagerNumber { get; set; } = "";
		public string BusinessHomePage { get; set; } = "";
		public string HomeTelephoneNumber { get; set; } = "";
		public string MobileTelephoneNumber { get; set; } = "";
		public string HomeFaxNumber { get; set; } = "";
		public string HomeAddress { get; set; } = "";
	}

	public class ContactItem : _ContactItem { }
}
