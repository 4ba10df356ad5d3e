/*
 * Keeps Outlook folders under a "Public" folder in step with folders and items on a remote server,
 * using a shared Connector for requests and a local cache that pairs Outlook entry ids with server
 * urls. A host calls Start with the Outlook application and then calls Run repeatedly. Run opens
 * the connection from registry settings or a login dialog, handles resets and version changes,
 * runs a sync pass when one is requested, queued or five minutes overdue, and then drains server
 * notifications. A pass copies the server directory into registry subkeys, then reconciles each
 * linked folder item by item through per-type push and pull methods that turn notes, contacts,
 * tasks and appointments into XML and back. Flags shared between calls (offline, shutdown, reset,
 * need-sync) let callers request or stop work between Run calls, and a mutex guards the queue of
 * folder urls waiting for a targeted pass.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Diagnostics;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using System.Xml;
using FenveRen.Utilities;

namespace FenveRen.OutlookConnector
{
    class CFTGate
    {
        /// <summary>
        /// Bit mask of Monday to Friday. A weekly pattern with exactly this mask and an interval of
        /// 0 is sent as recurrence type 2, and type 2 comes back as this mask.
        /// </summary>
        private const Outlook.OlDaysOfWeek OL_WEEKDAYS = Outlook.OlDaysOfWeek.olMonday | Outlook.OlDaysOfWeek.olTuesday |
            Outlook.OlDaysOfWeek.olWednesday | Outlook.OlDaysOfWeek.olThursday | Outlook.OlDaysOfWeek.olFriday;

        /// <summary>
        /// Version last recorded in the registry. Run compares it with FTGOC_VERSION and forces a
        /// full reset when they differ; each finished pass writes the current version back.
        /// </summary>
        private string m_Version = null;
        /// <summary>
        /// Time of the last finished pass, or of Init. Run asks for a new pass once this is more
        /// than five minutes old.
        /// </summary>
        private DateTime m_LastConnected;
        /// <summary>
        /// Writable registry key under the current user. It holds the connection settings, one
        /// "Folders" subkey per server folder, and the "Rights" subkey.
        /// </summary>
        private RegistryKey m_rkey;
        /// <summary>
        /// Guards m_PendingUpdates. OutlookItemsUpdate holds it while calling SyncObject, which
        /// waits on it again; this works because a Mutex can be re-acquired by the thread that owns
        /// it.
        /// </summary>
        private System.Threading.Mutex m_Mutex;
        /// <summary>
        /// Server folder urls waiting for a targeted pass. SyncObject adds each url only once, and
        /// SyncProcess takes at most one url per pass.
        /// </summary>
        private System.Collections.Queue m_PendingUpdates;
        /// <summary>
        /// Url taken from the queue for the pass in progress. While it is not empty, SyncProcess
        /// syncs only the folders whose url equals it or is contained in it.
        /// </summary>
        private string m_UpdatedUrl = null;
        /// <summary>
        /// Mailbox and domain split from the user name at '@' in OpenConnection. They are static so
        /// the static SetMonitorState can compare them against a folder's owner when it names the
        /// Outlook folder.
        /// </summary>
        private static string m_Mailbox;
        private static string m_Domain;
        private Outlook._Application m_Outlook = null;
        /// <summary>
        /// Outlook folder named "Public" under the store root, with one subfolder per monitored
        /// server folder. It is static so the static FindFolder and SetMonitorState can search it.
        /// </summary>
        private static Outlook.MAPIFolder m_Public = null;

        /// <summary>
        /// Set by Disconnect so the next OpenConnection shows the login dialog even when a server
        /// is already configured.
        /// </summary>
        private bool m_bForceLoginCheck = false;
        /// <summary>
        /// True while SyncProcess runs. Sync does not request a pass while it is set, and Run does
        /// not start a second one.
        /// </summary>
        private bool m_bSyncing = false;
        /// <summary>
        /// m_bNeedSync asks Run for a pass; m_bWorkOffline stops Run and makes stopSync end passes
        /// early; m_bReset makes Run call DoReset; m_bShutdown ends passes and notification
        /// handling.
        /// </summary>
        private bool m_bNeedSync = false,
            m_bWorkOffline = true,
            m_bReset = false,
            m_bShutdown = false;
        /// <summary>
        /// A single connector shared by every instance. Release sets it to null, after which
        /// isOnline reports false.
        /// </summary>
        static FenveRen.Utilities.Connector connection = null;
        /// <summary>
        /// Connection settings. OpenConnection loads them from the registry, and CheckLogin
        /// replaces them with what the user typed into the login dialog.
        /// </summary>
        private string UserName = "", Server="", Password="";
        /// <summary>
        /// Used when the registry holds no "port" value.
        /// </summary>
        private int Port = 8090;

        /// <summary>
        /// Local offset from UTC in whole seconds, worked out again at the start of each
        /// SyncProcess and sent as "tzoffset" by task and event pushes. For example, UTC+1 gives
        /// 3600 and UTC-5 gives -18000.
        /// </summary>
        private int m_tzOffset;
        public static string FTGOC_VERSION = "2.0.0";
        /// <summary>
        /// Cache of device/server id pairs, with per-pair seen flags and modification dates. It is
        /// created in the constructor but loaded only by Init.
        /// </summary>
        private static CLocalCache m_Cache = null;

        /// <summary>
        /// Clears the offline flag first, so that stopSync does not end the pass that Sync then
        /// requests.
        /// </summary>
        public void Resync()
        {
            m_bWorkOffline = false;
            Sync();
        }

        /// Create a niceName from a username
        /// Standard for the same domain+mailbox as me is to simply use the name
        private string NiceNameFromName(string Name)
        {
            // Index 0 is the empty text before the leading slash, so a name needs at least five
            // parts. For example, "/calendar/d/m/Work" splits into "", "calendar", "d", "m",
            // "Work". With my domain d and mailbox m the result is "Work"; with mailbox n it is
            // "Work [n]"; with domain e it is "Work [n@e]".
            string[] nameParts = Name.Split(new Char[] { '/' });
            if (nameParts[2] == m_Domain)
            {
                if (nameParts[3] == m_Mailbox)
                {
                    Name = nameParts[4];
                }
                else
                {
                    Name = String.Format("{0} [{1}]", nameParts[4], nameParts[3]);
                }
            }
            else
            {
                Name = String.Format("{0} [{1}@{2}]", nameParts[4], nameParts[3], nameParts[2]);
            }
            return Name;
        }

        /// <summary>
        /// Opens or creates the connector's key under HKCU\SOFTWARE, along with its Rights subkey,
        /// and reads the stored version. It then resets the sync state and creates the cache and
        /// the shared connector.
        /// </summary>
        public CFTGate()
        {
            m_Mutex = new System.Threading.Mutex();

            // Each CreateSubKey followed by a writable OpenSubKey makes the open succeed whether
            // or not the key existed before.
            RegistryKey softkey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
            softkey.CreateSubKey("FenveRenTechnology");
            RegistryKey FTGkey = softkey.OpenSubKey("FenveRenTechnology", true);
            FTGkey.CreateSubKey("OutlookConnector");
            m_rkey = FTGkey.OpenSubKey("OutlookConnector", true);
            m_rkey.CreateSubKey("Rights");
            // The default is the current version, so a machine with no stored version is not
            // treated as upgraded and does not trigger a reset.
            m_Version= (string)m_rkey.GetValue("Version", FTGOC_VERSION);
            m_bSyncing = false;
            m_bNeedSync = false;
            m_PendingUpdates = new System.Collections.Queue();
            m_UpdatedUrl = "";

            // The field initializer makes this true, but the constructor sets it to false so the
            // first Run goes on to connect.
            m_bWorkOffline = false;
            m_bReset = false;

            m_Public = null;
            m_bShutdown = false;

            // The cache stays empty until Init calls LoadCache; Run calls Init only while the
            // connector is null.
            m_Cache = new CLocalCache();
            connection = new FenveRen.Utilities.Connector();
        }

        /// <summary>
        /// Returns false when there is no connector instead of calling through a null reference.
        /// </summary>
        public bool isOnline()
        {
            if (connection == null)
                return false;
            return connection.IsConnected();
        }
        public bool isSyncing()
        {
            return m_bSyncing;
        }
        /// <summary>
        /// Only sets the flag. Running passes notice it in stopSync between items, and UpdatePeek
        /// notices it between notifications.
        /// </summary>
        public void Shutdown()
        {
            m_bShutdown = true;
        }
        public bool MustShutdown()
        {
            return m_bShutdown;
        }
        /// <summary>
        /// Clears the offline flag, so the next Run call reconnects and syncs.
        /// </summary>
        public void PropertiesUpdated()
        {
            m_bWorkOffline = false;
        }

        private void RequestSync()
        {
            m_bNeedSync = true;
        }

        /// <summary>
        /// Reads the machine name from the registry, or "unknown" when the value is missing.
        /// OpenConnection sends it to the server as the device name after login.
        /// </summary>
        private string GetThisName()
        {
            RegistryKey activeComputerName = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ComputerName");

            return (string)activeComputerName.GetValue("ComputerName", "unknown");
        }

        private void SaveCache()
        {
            m_Cache.SaveCache();
        }

        private void LoadCache()
        {
            m_Cache.LoadCache();
            Trace.WriteLine("cache loaded");
        }

        /// <summary>
        /// Finds the server folder whose registry "olFolder" value equals the given Outlook entry
        /// id and queues its url. Only the first match is queued. If no "Folders" key exists,
        /// OpenSubKey returns null, and the resulting exception is traced.
        /// </summary>
        public void OutlookItemsUpdate(string FolderId)
        {
            m_Mutex.WaitOne();
            try
            {
                RegistryKey folders = m_rkey.OpenSubKey("Folders");
                string[] recordedUrls = folders.GetSubKeyNames();
                for (int i = 0; i < recordedUrls.Length; i++)
                {
                    RegistryKey folder = folders.OpenSubKey(recordedUrls[i], true);
                    string s = (string)folder.GetValue("olFolder", "");
                    if (s == FolderId)
                    {
                        SyncObject(recordedUrls[i]);
                        break;
                    }
                }
            }
            catch (Exception x)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + x);
            }
            // Released after the catch, so the mutex is freed even when the scan throws.
            m_Mutex.ReleaseMutex();
        }

        private void OutlookUpdateFolders()
        {
            Sync();
        }

        /// <summary>
        /// Queues a url only if it is not already waiting; Contains scans the whole queue. Run
        /// turns a non-empty queue into a pass.
        /// </summary>
        private void SyncObject(string Url)
        {
            m_Mutex.WaitOne();
            if (!m_PendingUpdates.Contains(Url))
            {
                m_PendingUpdates.Enqueue(Url);
            }
            m_Mutex.ReleaseMutex();
        }

        /// <summary>
        /// Closes the shared connection. Run calls this when the user goes offline while still
        /// connected.
        /// </summary>
        public void Stop()
        {
            connection.Close();
        }

        /// <summary>
        /// Must come before any pass, because FindPublicFolder and FindFolder need m_Outlook and
        /// m_Public.
        /// </summary>
        public void Start(Outlook._Application Outlook)
        {
            m_Outlook = Outlook;
            m_Public = FindPublicFolder();
            Sync();
        }

        /// <summary>
        /// Only sets a flag. The pass runs on a later Run call, and nothing is requested while a
        /// pass is already running.
        /// </summary>
        private void Sync()
        {
            if (!m_bSyncing)
                RequestSync();
        }

        /// <summary>
        /// Shows the login dialog along with the connector's last error. Cancel switches to
        /// offline. Otherwise the password and port are taken from the dialog. When the account
        /// changed, the user is warned, a reset is flagged, the server and user name are replaced,
        /// and a pass is requested. Server and user name change only in that case.
        /// </summary>
        private void CheckLogin()
        {
            ConnectDialog dialog = new FenveRen.OutlookConnector.ConnectDialog();
            dialog.AppName = "OutlookConnector";
            dialog.Error = connection.LastError();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                m_bWorkOffline = true;
            else
            {
                this.Password = dialog.Password;
                if (dialog.accountChanged)
                {
                    MessageBox.Show("Your LanvoLin details have changed\nData will now be synchronised with the server.",
                        "LanvoLin",MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Reset();
                    this.Server = dialog.Server;
                    this.UserName = dialog.UserName;
                    Resync();
                }
                this.Port = dialog.Port;
            }
            dialog.Dispose();
        }

        /// <summary>
        /// Reloads the settings from the registry on each attempt, prompts when needed, then
        /// connects, logs in and registers this machine as a device. It returns the live connection
        /// state, so a failed attempt just returns false and the next Run call tries again.
        /// </summary>
        private bool OpenConnection()
        {
            Server = m_rkey.GetValue("Server", "").ToString();
            // The stored port is read through its text form, so it can be held either as a number
            // or as a string.
            Port = int.Parse(m_rkey.GetValue("port", 8090).ToString());
            UserName = m_rkey.GetValue("UserName", "").ToString();
            string password = m_rkey.GetValue("password", "").ToString();
            // An empty stored password leaves the current Password field unchanged, for example a
            // password typed into the dialog earlier.
            if (password != "")
                Password = FenveRen.Utilities.StringHandling.Decrypt(password, "OutlookConnector");
            int i = UserName.IndexOf('@');
            // A name with an '@' splits into the mailbox before it and the domain after it. A name
            // without one leaves the previous mailbox and domain in place.
            if (i != -1)
            {
                m_Mailbox = UserName.Substring(0, i);
                m_Domain = UserName.Substring(i + 1);
            }

            // The dialog appears when no server is configured, or after Disconnect forced a check;
            // the force flag is then cleared.
            if (string.IsNullOrEmpty(Server) || m_bForceLoginCheck)
                CheckLogin();

            m_bForceLoginCheck = false;

            if (!string.IsNullOrEmpty(Server))
            {
                // A failed connect or login closes the socket and shows the dialog again. A
                // refused device registration only closes the connection, with no prompt.
                if (connection.Connect(Server, Port))
                {
                    if (connection.Login(UserName, Password))
                    {
                        if (!connection.Device(GetThisName()))
                        {
                            connection.Close();
                        }
                    }
                    else
                    {
                        connection.Close();
                        CheckLogin();
                    }
                }
                else
                {
                    connection.Close();
                    CheckLogin();
                }
            }
            return connection.IsConnected();
        }

        /// <summary>
        /// Only flags the reset. Run performs it through DoReset on its next call, before any pass.
        /// </summary>
        public void Reset()
        {
            m_bReset = true;
        }

        /// <summary>
        /// Deletes the Outlook "Public" folder together with its subfolders, creates it again,
        /// empties the cache, closes the connection, reloads the cache, stamps the current version,
        /// removes the Folders and Rights registry trees, requests a pass and reconnects. An
        /// exception stops the remaining steps and is traced.
        /// </summary>
        private void DoReset()
        {
            try
            {
                m_Public.Delete();
                m_Public = null;
                m_Public = FindPublicFolder();
                m_Cache.DeleteAll();
                connection.Close();
                m_bWorkOffline = false;
                Init();

                m_Version = CFTGate.FTGOC_VERSION;

                // DeleteSubKeyTree throws when the subkey does not exist, so the empty catches let
                // a reset continue on a machine with no folders recorded yet.
                try
                {
                    m_rkey.DeleteSubKeyTree("Folders");
                }
                catch { }

                try
                {
                    m_rkey.DeleteSubKeyTree("Rights");
                }
                catch { }
                // The cache and registry are now empty, so the next pass sees every server item as
                // new and pulls it into Outlook.
                m_bNeedSync = true;

                OpenConnection();
            }
            catch (Exception x)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + x); 
            }
        }

        /// <summary>
        /// Uses the Inbox's parent as the store root and scans its direct subfolders for one named
        /// exactly "Public". If none is found, it adds one with notes as the default type and scans
        /// again. Each folder that does not match is released as the scan goes; the collection,
        /// root and Inbox are released at the end. The matching folder is returned unreleased and
        /// belongs to the caller.
        /// </summary>
        public Outlook.MAPIFolder FindPublicFolder()
        {
            Outlook.MAPIFolder PublicFolder = null;

            Outlook.MAPIFolder TopLevel = 
                ((Outlook._NameSpace)m_Outlook.GetNamespace("MAPI")).GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
            Outlook.MAPIFolder RootFolder = (Outlook.MAPIFolder)TopLevel.Parent;

            Outlook.Folders folders = RootFolder.Folders;
            Outlook.MAPIFolder folder;

            if (folders != null)
            {
                folder = ((Outlook._Folders)folders).GetFirst();
                while (folder != null)
                {
                    string Name = ((Outlook._MAPIFolder)folder).Name;

                    if (Name == "Public")
                    {
                        PublicFolder = folder;
                        break;
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                    folder = ((Outlook._Folders)folders).GetNext();
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
            }

            // If Add throws, the exception is traced and the rescan still runs. The method returns
            // null when no folder named "Public" turns up.
            if (PublicFolder == null)
            {
                try
                {
                    ((Outlook._Folders)(RootFolder.Folders)).Add("Public", Outlook.OlDefaultFolders.olFolderNotes);
                }
                catch (Exception x)
                {
                    System.Diagnostics.Trace.WriteLine("Exception: " + x); 
                }

                folders = RootFolder.Folders;
                if (folders != null)
                {
                    folder = ((Outlook._Folders)folders).GetFirst();
                    while (folder != null)
                    {
                        string Name = ((Outlook._MAPIFolder)folder).Name;

                        if (Name == "Public")
                        {
                            PublicFolder = folder;
                            break;
                        }
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                        folder = ((Outlook._Folders)folders).GetNext();
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
                }
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(RootFolder);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(TopLevel);

            return PublicFolder;
        }

        /// <summary>
        /// Registers an Outlook folder with the server under a url root chosen by its default item
        /// type, using the folder's name and entry id. Other item types are not sent and return
        /// false. A pass is requested in every case.
        /// </summary>
        private bool AddFolder(Outlook.MAPIFolder newFolder)
        {
            string Name = ((Outlook._MAPIFolder)newFolder).Name;
            string EntryId = ((Outlook._MAPIFolder)newFolder).EntryID;

            string Url;
            bool done = false;
            switch (((Outlook._MAPIFolder)newFolder).DefaultItemType)
            {
                case Outlook.OlItemType.olContactItem:
                    Url = "/addressbook";
                    done = connection.AddFolder(Url, Name, EntryId);
                    break;
                case Outlook.OlItemType.olTaskItem:
                    Url = "/tasklist";
                    done = connection.AddFolder(Url, Name, EntryId);
                    break;
                case Outlook.OlItemType.olAppointmentItem:
                    Url = "/calendar";
                    done = connection.AddFolder(Url , Name, EntryId);
                    break;
                case Outlook.OlItemType.olNoteItem:
                    Url = "/notebook";
                    done = connection.AddFolder(Url, Name, EntryId);
                    break;
            }
            RequestSync();
            return done;
        }

        /// <summary>
        /// Searches the direct subfolders of m_Public for the given entry id and releases each
        /// folder that does not match. The matching folder is returned unreleased for the caller to
        /// release, or null when there is none. m_Public must already be set.
        /// </summary>
        public static Outlook.MAPIFolder FindFolder(string DeviceId)
        {
            Outlook.MAPIFolder Result = null;
            Outlook.Folders folders = m_Public.Folders;

            Result = ((Outlook._Folders)folders).GetFirst();
            while (Result != null)
            {
                if (((Outlook._MAPIFolder)Result).EntryID == DeviceId)
                    break;

                System.Runtime.InteropServices.Marshal.ReleaseComObject(Result);
                Result = ((Outlook._Folders)folders).GetNext();
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);

            return Result;
        }

        /// <summary>
        /// Links a server folder to a new Outlook subfolder of "Public" (bMonitor true) or removes
        /// that link. The key path is opened again here because the method is static and cannot use
        /// m_rkey. It returns true only when the link changed.
        /// </summary>
        public static bool SetMonitorState(string FenveRenUrl, bool bMonitor)
        {
            RegistryKey softkey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
            RegistryKey FTGkey = softkey.CreateSubKey("FenveRenTechnology");
            RegistryKey outlookkey = FTGkey.CreateSubKey("OutlookConnector");
            RegistryKey folders = outlookkey.OpenSubKey("Folders");
            RegistryKey folder = folders.OpenSubKey(FenveRenUrl, true);

            string OlFolderId = (string)folder.GetValue("olFolder", "");

            // A request that matches the current state changes nothing and returns false. For
            // example, asking to monitor a folder whose "olFolder" value is already set returns
            // false.
            if ((bMonitor && OlFolderId != "") || (!bMonitor && OlFolderId == ""))
                return false;

            bool Result = false;

            if (bMonitor)
            {
                string Name = (string)folder.GetValue("Name");
                string Domain = (string)folder.GetValue("Domain");
                string Mailbox = (string)folder.GetValue("Mailbox");
                string NewName = "";

                // The Outlook name is qualified only when the owner's mailbox differs from mine.
                // For example, with my mailbox m and domain d, folder "Work" owned by n@e becomes
                // "Work [n@e]", n@d becomes "Work [n]", and m@e stays "Work".
                if (Mailbox != m_Mailbox)
                {
                    NewName = Mailbox;
                    if (Domain != m_Domain)
                        NewName = NewName + "@" + Domain;
                    Name = Name + " [" + NewName + "]";
                }

                // "Type" is the default-folder number that UpdateRegistryWithFolderStatus stored,
                // so the new folder gets the item type that matches the server folder.
                Outlook.MAPIFolder newFolder = ((Outlook._Folders)(m_Public.Folders)).Add(Name,
                     (Outlook.OlDefaultFolders) folder.GetValue("Type"));

                if (newFolder != null)
                {
                    Result = true;
                    string EntryId = ((Outlook._MAPIFolder)newFolder).EntryID;
                    folder.SetValue("olFolder", EntryId);
                    // The new Outlook folder holds no items, so local ids kept from an earlier
                    // link are cleared and the next pass pulls the items in.
                    connection.ResetFolderStatus(FenveRenUrl);
                    m_Cache.ResetFolderStatus(FenveRenUrl);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(newFolder);
                }
            }
            else
            {
                // The Outlook folder is deleted only when it is found and the server accepts the
                // status reset. Otherwise the registry keeps the link and the method returns
                // false.
                Outlook.MAPIFolder outFolder = FindFolder(OlFolderId);

                if (outFolder != null && connection.ResetFolderStatus(FenveRenUrl))
                {
                    outFolder.Delete();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outFolder);
                    folder.SetValue("olFolder", "");
                    m_Cache.ResetFolderStatus(FenveRenUrl);
                    Result = true;
                }
            }
            return Result;
        }

        /// <summary>
        /// Writes one subkey under "Folders" for each directory entry, named by its url. It stores
        /// the item type, rights, and the domain, mailbox and short name parsed from the entry's
        /// name. Subkeys for urls that are no longer in the directory are left as they are.
        /// </summary>
        private void UpdateRegistryWithFolderStatus(ref XmlDocument directory)
        {
            string Url;
            string Name;
            RegistryKey folderskey;
            if (!connection.IsConnected())
                return;
            Trace.WriteLine("UpdateRegistryWithFolderStatus running");
            folderskey = m_rkey.CreateSubKey("Folders");

            foreach (XmlNode node in directory.FirstChild.ChildNodes)
            {
                int slashIn;

                Url = node["url"].InnerText;
                Name = node["name"].InnerText;

                RegistryKey folder = folderskey.CreateSubKey(Url);
                folder.SetValue("Name", Name);
                int type = 0;
                // The tests are not exclusive, so a later match overrides an earlier one. A name
                // that matches none of them stores type 0.
                if (Name.Contains("/addressbook"))
                    type = (int)Outlook.OlDefaultFolders.olFolderContacts;
                if (Name.Contains("/tasklist"))
                    type = (int)Outlook.OlDefaultFolders.olFolderTasks;
                if (Name.Contains("/calendar"))
                    type = (int)Outlook.OlDefaultFolders.olFolderCalendar;
                if (Name.Contains("/notebook"))
                    type = (int)Outlook.OlDefaultFolders.olFolderNotes;
                folder.SetValue("Type", type);
                folder.SetValue("rights", node["rights"].InnerText);
                // Each IndexOf starts at 1 and each step drops one leading segment. For example,
                // "/calendar/d/m/Work" becomes "d/m/Work", which gives domain "d", then mailbox
                // "m", and finally the short name "Work".
                slashIn = Name.IndexOf("/", 1);
                Name = Name.Substring(slashIn + 1);
                slashIn = Name.IndexOf("/", 1);
                string Domain = Name.Substring(0, slashIn);
                Name = Name.Substring(slashIn + 1);
                slashIn = Name.IndexOf("/", 1);
                string Mailbox = Name.Substring(0, slashIn);
                Name = Name.Substring(slashIn + 1);
                folder.SetValue("Name", Name);
                folder.SetValue("Domain", Domain);
                folder.SetValue("Mailbox", Mailbox);
            }
        }

        /// <summary>
        /// Runs one pass: it loads the server directory, refreshes the registry, clears the seen
        /// flags, takes at most one queued url, and syncs every linked folder (or only the targeted
        /// one) until stopSync says stop. It then stamps the time and version and saves the cache.
        /// </summary>
        private void SyncProcess()
        {
            if (!connection.IsConnected())
                return;

            // Ticks are divided down to whole seconds, so an offset of one hour gives 3600.
            m_tzOffset = (int)((TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Ticks) / TimeSpan.TicksPerSecond);
            m_bSyncing = true;
            string response = "";

            // Responses hold a status line, then "\r\n", then XML. The Substring skips past the
            // status line.
            connection.Request("directory", ref response);
            XmlDocument directory = new XmlDocument();
            int index = response.IndexOf("\r\n");
            try
            {
                directory.LoadXml(response.Substring(index + 2));
            }
            catch
            {
                MessageBox.Show("Failed to laod XML");
                m_bSyncing = false;
                return;
            }
            UpdateRegistryWithFolderStatus(ref directory);

            // Seen flags are cleared before the folder scans set them again. Any pair left unseen
            // afterwards drives a delete or a copy in SyncFolder.
            m_Cache.ResetSeenState();

            m_UpdatedUrl = "";
            // Only one queued url is handled per pass. Run keeps requesting passes while the queue
            // is not empty.
            if (m_PendingUpdates.Count > 0)
                m_UpdatedUrl = (string)m_PendingUpdates.Dequeue();

            RegistryKey folders = m_rkey.OpenSubKey("Folders");
            string[] recordedUrls = folders.GetSubKeyNames();

            for (int recordedIdx = 0; recordedIdx < recordedUrls.Length; recordedIdx++)
            {
                if (stopSync())
                    break;

                // Folders with an empty "olFolder" value are not monitored and are skipped.
                RegistryKey folder = folders.OpenSubKey(recordedUrls[recordedIdx], true);
                string olFolderId = (string)folder.GetValue("olFolder", "");
                if (olFolderId != "")
                {
                    foreach (XmlNode node in directory.FirstChild.ChildNodes)
                    {
                        if (stopSync())
                            break;

                        string Url = node["url"].InnerText;
                        if (recordedUrls[recordedIdx] == Url)
                        {
                            string Rights = (string)folder.GetValue("rights", "");
                            // During a targeted pass, a directory entry whose url is neither equal
                            // to the queued url nor contained in it is skipped. A queued
                            // "/calendar/d/m/Work" matches that folder and any folder url that is
                            // a substring of it.
                            if ((m_UpdatedUrl.Length > 0) && !(m_UpdatedUrl.Equals(Url)) && !m_UpdatedUrl.Contains(Url))
                            {
                                break;
                            }

                            Outlook.MAPIFolder olFolder = FindFolder(olFolderId);
                            if (olFolder != null)
                            {
                                System.Diagnostics.Trace.WriteLine("SyncFolder:" + Url + ":" + ((Outlook._MAPIFolder)olFolder).Name);
                                System.Diagnostics.Trace.Indent();

                                try
                                {
                                    // Exceptions from one folder are swallowed, so the remaining
                                    // folders in the pass still sync.
                                    SyncFolder(olFolder, Url, Rights);
                                }
                                catch { }

                                System.Runtime.InteropServices.Marshal.ReleaseComObject(olFolder);
                                System.Diagnostics.Trace.Unindent();
                                break;
                            }
                            // Couldn't find the folder - it must have been removed!
                            folder.SetValue("olFolder", "");
                            break;
                        }
                    }
                }
            }
            // These steps also run when stopSync ended the loop early, so a cut-short pass still
            // resets the five-minute timer and saves the cache.
            m_bSyncing = false;
            m_UpdatedUrl = "";
            System.Diagnostics.Trace.WriteLine("Sync completed");
            m_LastConnected = System.DateTime.Now;
            m_Version = CFTGate.FTGOC_VERSION;
            m_rkey.SetValue("Version", m_Version);
            SaveCache();
            // Forces a garbage collection at the end of each pass. This also covers Outlook object
            // wrappers created during the pass that were not released explicitly.
            GC.Collect();
        }

        /// <summary>
        /// Lists the server folder and runs two marking scans and then three action scans over the
        /// server list and the Outlook items. It returns false only when stopSync ends it between
        /// scans. A list reply without "OK", and exceptions that are traced, still return true.
        /// </summary>
        private bool SyncFolder(Outlook.MAPIFolder OlFolder, string folderUrl, string Rights)
        {
            string response = "";

            connection.Request("list " + folderUrl, ref response);

            if (response.IndexOf("OK") != -1)
            {
                XmlDocument files = new XmlDocument();

                int index = response.IndexOf("\r\n");
                files.LoadXml(response.Substring(index + 2));

                try
                {
                    string itemUrl = "";
                    string itemLocalUrl = "";

                    // First marking scan: each server item is marked as seen on the server, keyed
                    // by the local id the server holds for it.
                    foreach (XmlNode node in files.FirstChild.ChildNodes)
                    {
                        itemUrl = node["url"].InnerText;
                        itemLocalUrl = node["lurl"].InnerText;
                        m_Cache.SeenInServer(itemLocalUrl, itemUrl);
                    }
                    if (stopSync())
                        return false;

                    // Second marking scan: each Outlook item is marked as seen on the device.
                    // Known items keep their cached server url; new items get an empty url.
                    COutlookItems items = new COutlookItems(OlFolder.Items, m_Outlook);
                    bool anotheritem = items.First();
                    while (anotheritem && !stopSync())
                    {
                        itemUrl = "";
                        itemLocalUrl = items.EntryId();
                        CSyncData lookup = m_Cache.FindByDeviceId(itemLocalUrl);
                        if (lookup != null)
                            itemUrl = lookup.ServerId;
                        else
                            System.Diagnostics.Trace.WriteLine("New item in outlook");
                        // we don't know about this yet
                        m_Cache.SeenInDevice(itemLocalUrl, itemUrl);
                        anotheritem = items.Next();
                    }

                    if (stopSync())
                        return false;

                    // iterate through current server list
                    foreach (XmlNode node in files.FirstChild.ChildNodes)
                    {
                        itemUrl = node["url"].InnerText;
                        CSyncData item = m_Cache.FindByServerId(itemUrl);
                        // Server items not seen in Outlook: a pair that once had a device id means
                        // the user deleted it locally, so it is deleted on the server when rights
                        // include "D". Otherwise a new Outlook item is created and filled from the
                        // server.
                        if (!item.bSeenInDevice)
                        {
                            System.Diagnostics.Trace.Write(item.ServerId);
                            if ((item.DeviceId != null) && (item.DeviceId.Length > 0) && Rights.Contains("D"))
                            {
                                // _this existed on the device, but has been removed
                                System.Diagnostics.Trace.WriteLine(" Remove from FenveRen");
                                connection.Delete(itemUrl);
                                m_Cache.RemoveDeviceId(item.DeviceId);
                            }
                            else
                            {
                                // need to pull it to the device
                                System.Diagnostics.Trace.WriteLine(" Add to outlook ");
                                try
                                {
                                    // The new item gets an entry id only when it is saved. The
                                    // pull handlers save it, so the id is read after SyncPull and
                                    // then sent to the server with SetLocalId.
                                    object olItem = ((Outlook._Items)items.Items()).Add(items.Type());
                                    SyncPull(items.Type(), olItem, itemUrl);

                                    switch (items.Type())
                                    {
                                        case Outlook.OlItemType.olNoteItem: itemLocalUrl = ((Outlook._NoteItem)olItem).EntryID; break;
                                        case Outlook.OlItemType.olContactItem: itemLocalUrl = ((Outlook._ContactItem)olItem).EntryID; break;
                                        case Outlook.OlItemType.olAppointmentItem: itemLocalUrl = ((Outlook._AppointmentItem)olItem).EntryID; break;
                                        case Outlook.OlItemType.olTaskItem: itemLocalUrl = ((Outlook._TaskItem)olItem).EntryID; break;
                                    }
                                    connection.SetLocalId(itemUrl, itemLocalUrl);
                                }
                                catch (Exception x)
                                {
                                    Trace.WriteLine("Exception: " + x);
                                }
                            }
                        }
                    }

                    // iterate through the device list
                    if (stopSync())
                        return false;

                    // Outlook items not seen on the server: with a device id, a server id and "D"
                    // rights, the server deleted the item, so Outlook drops it as well. Otherwise
                    // the item is pushed when rights include "W", or deleted from Outlook when
                    // they do not.
                    items = new COutlookItems(OlFolder.Items, m_Outlook);
                    anotheritem = items.First();
                    while (anotheritem && !stopSync())
                    {
                        itemLocalUrl = items.EntryId();
                        CSyncData item = m_Cache.FindByDeviceId(itemLocalUrl);
                        if (!item.bSeenInServer)
                        {
                            System.Diagnostics.Trace.Write(item.DeviceId);
                            if ((item.DeviceId != null) && (item.DeviceId.Length > 0) && Rights.Contains("D") && (item.ServerId.Length > 0) && (!item.bSeenInServer))
                            {
                                // this item was removed by FenveRen while we were offline
                                System.Diagnostics.Trace.WriteLine(" Remove from outlook");
                                items.Delete();
                                m_Cache.RemoveDeviceId(itemLocalUrl);
                            }
                            else
                            {
                                // push this to the server
                                System.Diagnostics.Trace.WriteLine(" Add to FenveRen");
                                if (Rights.IndexOf("W") == -1)
                                    items.Delete();
                                else
                                {
                                    m_Cache.SeenInDevice(itemLocalUrl, "");
                                    object outlookItem = items.Item();
                                    SyncPush(items.Type(), ref outlookItem, folderUrl + "/*");
                                    item.bSeenInServer = true;
                                    m_Cache.SeenInServer(itemLocalUrl, item.ServerId);
                                    item = m_Cache.FindByDeviceId(itemLocalUrl);
                                    // The entry is read again after SeenInServer, and DeviceDate
                                    // is set to now, so the update scan below does not push the
                                    // same item a second time.
                                    item.DeviceDate = DateTime.Now;
                                }
                            }
                        }
                        anotheritem = items.Next();
                    }

                    if (stopSync())
                        return false;

                    // work out if anything needs updating
                    items = new COutlookItems(OlFolder.Items, m_Outlook);
                    anotheritem = items.First();
                    while (anotheritem && !stopSync())
                    {
                        CSyncData item = m_Cache.FindByDeviceId(items.EntryId());
                        foreach (XmlNode node in files.FirstChild.ChildNodes)
                        {
                            itemUrl = node["url"].InnerText;
                            if (itemUrl == item.ServerId)
                            {
                                DateTime serverModified = DateTime.Parse(node["modified"].InnerText);
                                if (serverModified.CompareTo(item.ServerDate) > 0)
                                {
                                    SyncPull(items.Type(), items.Item(), itemUrl);
                                    break;
                                }

                                DateTime deviceModified = items.LastModificationTime();
                                if (deviceModified.CompareTo(item.DeviceDate) > 0)
                                {
                                    object outlookItem = items.Item();
                                    SyncPush(items.Type(), ref outlookItem, itemUrl);
                                }
                                break;
                            }
                        }

                        anotheritem = items.Next();
                    }
                }
                catch (Exception x)
                {
                    Trace.WriteLine("Generic Exception Handler: " + x.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Fetches one item, parses the XML after the status line and hands it to the handler for
        /// the folder's item type. It returns the handler's result, or false when the reply lacks
        /// "OK", the type has no handler, or an exception is traced.
        /// </summary>
        private bool SyncPull(Outlook.OlItemType Type, object OlItem, string itemUrl)
        {
            bool Result = false;
            string response = "";

            connection.Request("get " + itemUrl, ref response);
            if (response.IndexOf("OK") != -1)
            {
                XmlDocument newItem = new XmlDocument();
                int index = response.IndexOf("\r\n");
                newItem.LoadXml(response.Substring(index + 2));

                try
                {
                    XmlNode rootNode = newItem.FirstChild;

                    Trace.WriteLine("SyncPull");
                    switch (Type)
                    {
                        case Outlook.OlItemType.olNoteItem:
                            Result = SyncPullNote((Outlook.NoteItem)OlItem, ref rootNode, itemUrl);
                            break;
                        case Outlook.OlItemType.olContactItem:
                            Result = SyncPullContact((Outlook.ContactItem)OlItem, ref rootNode, itemUrl);
                            break;
                        case Outlook.OlItemType.olAppointmentItem:
                            Result = SyncPullEvent((Outlook.AppointmentItem)OlItem, ref rootNode, itemUrl);
                            break;
                        case Outlook.OlItemType.olTaskItem:
                            Result = SyncPullTask((Outlook.TaskItem)OlItem, ref rootNode, itemUrl);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception x)
                {
                    Trace.WriteLine("Generic Exception Handler: " + x.ToString());
                }
            }
            return Result;
        }

        /// <summary>
        /// Dispatches to the push method for the item type. It returns false for unhandled types or
        /// when an exception is traced.
        /// </summary>
        private bool SyncPush(Outlook.OlItemType Type, ref object OlItem, string FolderUrl)
        {
            bool Result = false;

            try
            {
                Trace.WriteLine("SyncPush");

                switch (Type)
                {
                    case Outlook.OlItemType.olNoteItem:
                        Result = SyncPushNote((Outlook.NoteItem)OlItem, FolderUrl);
                        break;
                    case Outlook.OlItemType.olContactItem:
                        Result = SyncPushContact((Outlook.ContactItem)OlItem, FolderUrl);
                        break;
                    case Outlook.OlItemType.olAppointmentItem:
                        Result = SyncPushEvent((Outlook.AppointmentItem)OlItem, FolderUrl);
                        break;
                    case Outlook.OlItemType.olTaskItem:
                        Result = SyncPushTask((Outlook.TaskItem)OlItem, FolderUrl);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("Generic Exception Handler: " + x.ToString());
            }
            return Result;
        }

        /// <summary>
        /// Sends a note as subject plus body. Outlook keeps a note's subject as the first line of
        /// its body, so the body sent is the remainder. For example, "Shopping\r\nmilk" with
        /// subject "Shopping" sends body "milk" after Trim. The cache is not updated here.
        /// </summary>
        private bool SyncPushNote(Outlook.NoteItem OlItem, string Url)
        {
            FenveRen.Utilities.XmlOutBuf x = new XmlOutBuf();

            x.OpenKey("note");

            x.AppendField("url", Url);
            string subject = ((Outlook._NoteItem)OlItem).Subject;
            string body = ((Outlook._NoteItem)OlItem).Body;
            body = body.Substring(subject.Length);
            body = body.Trim();
            x.AppendField("subject", subject);
            x.AppendField("lurl", ((Outlook._NoteItem)OlItem).EntryID);
            x.AppendField("categories", ((Outlook._NoteItem)OlItem).Categories);
            x.AppendField("body", body);

            x.CloseKey();
            string response = "";
            return connection.Submit("put " + Url, x.Data(), ref response);
        }

        /// <summary>
        /// The body arrives base64-encoded. It is written after the subject and a newline, so
        /// Outlook takes the subject from that first line again.
        /// </summary>
        private bool SyncPullNote(Outlook.NoteItem OlItem, ref XmlNode node, string Url)
        {
            string subject = node["subject"].InnerText;
            string body = node["body"].InnerText;
            body = FenveRen.Utilities.StringHandling.base64Decode(body);
            ((Outlook._NoteItem)OlItem).Body = subject + "\n" + body;
            ((Outlook._NoteItem)OlItem).Categories = node["categories"].InnerText;
            ((Outlook._NoteItem)OlItem).Save();

            m_Cache.SeenInDevice(((Outlook._NoteItem)OlItem).EntryID, Url);
            CSyncData item = m_Cache.FindByDeviceId(((Outlook._NoteItem)OlItem).EntryID);
            // DeviceDate is taken after Save, so the item's own modification time normally does
            // not exceed it, and the update scan does not push the pulled data straight back.
            item.DeviceDate = System.DateTime.Now;
            item.ServerDate = DateTime.Parse(node["modified"].InnerText);
            item.bSeenInServer = true;
            item.bSeenInDevice = true;
            return true;
        }

        /// <summary>
        /// Maps Outlook contact fields to directory-style attribute names such as mail, cn, sn, o,
        /// ou, l, st and c, inside a "note" key. On success it records Outlook's modification time,
        /// plus the server date and url from the reply, for the pair.
        /// </summary>
        private bool SyncPushContact(Outlook.ContactItem OlItem, string Url)
        {
            FenveRen.Utilities.XmlOutBuf x = new XmlOutBuf();

            x.OpenKey("note");
            x.AppendField("lurl", ((Outlook._ContactItem)OlItem).EntryID);
            x.AppendField("categories", ((Outlook._ContactItem)OlItem).Categories);
            x.AppendField("mail", ((Outlook._ContactItem)OlItem).Email1Address);
            x.AppendField("cn", ((Outlook._ContactItem)OlItem).FileAs);
            x.AppendField("givenname", ((Outlook._ContactItem)OlItem).FirstName);
            x.AppendField("sn", ((Outlook._ContactItem)OlItem).LastName);
            x.AppendField("initials", ((Outlook._ContactItem)OlItem).Initials);
            x.AppendField("title", ((Outlook._ContactItem)OlItem).Title);
            x.AppendField("o", ((Outlook._ContactItem)OlItem).CompanyName);
            x.AppendField("ou", ((Outlook._ContactItem)OlItem).Department);
            x.AppendField("facsimiletelephonenumber", ((Outlook._ContactItem)OlItem).BusinessFaxNumber);
            x.AppendField("telephonenumber", ((Outlook._ContactItem)OlItem).BusinessTelephoneNumber);
            x.AppendField("postaladdress", ((Outlook._ContactItem)OlItem).BusinessAddress);
            x.AppendField("l", ((Outlook._ContactItem)OlItem).BusinessAddressCity);
            x.AppendField("st", ((Outlook._ContactItem)OlItem).BusinessAddressState);
            x.AppendField("c", ((Outlook._ContactItem)OlItem).BusinessAddressCountry);
            x.AppendField("postalcode", ((Outlook._ContactItem)OlItem).BusinessAddressPostalCode);
            x.AppendField("otherpager", ((Outlook._ContactItem)OlItem).PagerNumber);
            x.AppendField("url", ((Outlook._ContactItem)OlItem).BusinessHomePage);
            x.AppendField("homephone", ((Outlook._ContactItem)OlItem).HomeTelephoneNumber);
            x.AppendField("mobile", ((Outlook._ContactItem)OlItem).MobileTelephoneNumber);
            x.AppendField("otherfacsimiletelephonenumber", ((Outlook._ContactItem)OlItem).HomeFaxNumber);
            x.AppendField("homepostaladdress", ((Outlook._ContactItem)OlItem).HomeAddress);
            x.AppendField("info", ((Outlook._ContactItem)OlItem).Body);
            x.CloseKey();

            string response = "";

            if (connection.Submit("put " + Url, x.Data(), ref response))
            {
                // The cache entry must already exist for this entry id; the caller marked it seen
                // before pushing.
                CSyncData item = m_Cache.FindByDeviceId(((Outlook._ContactItem)OlItem).EntryID);
                item.DeviceDate = ((Outlook._ContactItem)OlItem).LastModificationTime;

                int index = response.IndexOf("\r\n");
                XmlDocument newItem = new XmlDocument();
                newItem.LoadXml(response.Substring(index + 2));
                item.ServerDate = DateTime.Parse(newItem.FirstChild["modified"].InnerText);
                item.ServerId = newItem.FirstChild["url"].InnerText;
                item.bSeenInServer = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reverse of the contact push: every field is overwritten from the server entry. A failed
        /// Save shows the exception in a message box, and the cache is still updated with the
        /// item's entry id.
        /// </summary>
        private bool SyncPullContact(Outlook.ContactItem OlItem, ref XmlNode node, string Url)
        {
            ((Outlook._ContactItem)OlItem).Email1Address = node["mail"].InnerText;
            ((Outlook._ContactItem)OlItem).Body = node["info"].InnerText;
            ((Outlook._ContactItem)OlItem).FileAs = node["cn"].InnerText;
            ((Outlook._ContactItem)OlItem).Categories = node["categories"].InnerText;
            ((Outlook._ContactItem)OlItem).FirstName = node["givenname"].InnerText;
            ((Outlook._ContactItem)OlItem).LastName = node["sn"].InnerText;
            ((Outlook._ContactItem)OlItem).Initials = node["initials"].InnerText;
            ((Outlook._ContactItem)OlItem).Title = node["title"].InnerText;
            ((Outlook._ContactItem)OlItem).CompanyName = node["o"].InnerText;
            ((Outlook._ContactItem)OlItem).Department = node["ou"].InnerText;
            ((Outlook._ContactItem)OlItem).BusinessFaxNumber = node["facsimiletelephonenumber"].InnerText;
            ((Outlook._ContactItem)OlItem).BusinessTelephoneNumber = node["telephonenumber"].InnerText;
            ((Outlook._ContactItem)OlItem).BusinessAddress = node["postaladdress"].InnerText;
            ((Outlook._ContactItem)OlItem).BusinessAddressCity = node["l"].InnerText;
            ((Outlook._ContactItem)OlItem).BusinessAddressState = node["st"].InnerText;
            ((Outlook._ContactItem)OlItem).BusinessAddressCountry = node["c"].InnerText;
            ((Outlook._ContactItem)OlItem).BusinessAddressPostalCode = node["postalcode"].InnerText;
            ((Outlook._ContactItem)OlItem).PagerNumber = node["otherpager"].InnerText;
            ((Outlook._ContactItem)OlItem).BusinessHomePage = node["url"].InnerText;
            ((Outlook._ContactItem)OlItem).HomeTelephoneNumber = node["homephone"].InnerText;
            ((Outlook._ContactItem)OlItem).MobileTelephoneNumber = node["mobile"].InnerText;
            ((Outlook._ContactItem)OlItem).HomeFaxNumber = node["otherfacsimiletelephonenumber"].InnerText;
            ((Outlook._ContactItem)OlItem).HomeAddress = node["homepostaladdress"].InnerText;
            try
            {
                ((Outlook._ContactItem)OlItem).Save();
            }
            catch (Exception x)
            {
                MessageBox.Show(x.ToString());
            }

            string itemLocalUrl = ((Outlook._ContactItem)OlItem).EntryID;
            m_Cache.SeenInDevice(itemLocalUrl, Url);
            CSyncData item = m_Cache.FindByDeviceId(itemLocalUrl);
            item.DeviceDate = System.DateTime.Now;
            item.ServerDate = DateTime.Parse(node["modified"].InnerText);
            item.bSeenInServer = true;
            item.bSeenInDevice = true;
            return true;
        }

        /// <summary>
        /// Sends subject, notes, reminder flag, status and percent complete, then start and
        /// duration when a due date is set, and then the recurrence pattern. On success it records
        /// Outlook's modification time, plus the server date and url from the reply.
        /// </summary>
        private bool SyncPushTask(Outlook.TaskItem OlItem, string Url)
        {
            FenveRen.Utilities.XmlOutBuf x = new XmlOutBuf();

            x.OpenKey("task");

            x.AppendField("subject", ((Outlook._TaskItem)OlItem).Subject);
            x.AppendField("categories", ((Outlook._TaskItem)OlItem).Categories);
            x.AppendField("lurl", ((Outlook._TaskItem)OlItem).EntryID);
            x.AppendField("notes", ((Outlook._TaskItem)OlItem).Body);

            x.AppendField("tzoffset", m_tzOffset);
            if (((Outlook._TaskItem)OlItem).ReminderSet)
                x.AppendField("reminder_type", 1);
            else
                x.AppendField("reminder_type", 0);
            x.AppendField("event_status", (uint)((Outlook._TaskItem)OlItem).Status);
            // Percent complete travels in "event_type", and the task pull reads it back into
            // PercentComplete.
            x.AppendField("event_type", (uint)((Outlook._TaskItem)OlItem).PercentComplete);

            // When the due date equals the no-due marker tested below, no start or duration is
            // sent.
            DateTime DueDate = ((Outlook._TaskItem)OlItem).DueDate;
            DateTime StartDate = ((Outlook._TaskItem)OlItem).StartDate;
            if (DueDate.ToOADate() == 949998)	// Outlook no due date
            {
                x.AppendField("nodue", false);
            }
            else
            {
                // A start year of 4501 is treated as "no start date"; substituting the current
                // time, or the due date when that has passed, keeps the duration computed below
                // from spanning thousands of years or going below zero.
                if (StartDate.Year == 4501)
                    StartDate = DateTime.Now < DueDate ? DateTime.Now : DueDate;	// try to fix when we get a duration

                // A "nodue" value of 1 tells the pull side that a start and a duration follow.
                x.AppendField("nodue", true);
                x.AppendField("start", StartDate);
                // Duration is sent in whole seconds between start and due, for example a start of
                // 09:00 and a due time of 10:30 the same day gives 5400.
                TimeSpan t = DueDate - StartDate;
                int duration = (int)t.TotalSeconds;
                x.AppendField("duration", (uint)duration);
            }

            if (((Outlook._TaskItem)OlItem).IsRecurring)
            {
                Outlook.RecurrencePattern olPattern = ((Outlook._TaskItem) OlItem).GetRecurrencePattern();

                // The count and end date are always sent once. When the pattern has an end date
                // they are sent again, with end condition 1; with no end date the condition is 0.
                x.AppendField("recurrence_count", (uint)olPattern.Occurrences);
                x.AppendField("recurrence_end", olPattern.PatternEndDate);
                if (olPattern.NoEndDate)
                    x.AppendField("recurrence_endcondition", 0);
                else
                {
                    x.AppendField("recurrence_end", olPattern.PatternEndDate);
                    x.AppendField("recurrence_count", (uint)olPattern.Occurrences);
                    x.AppendField("recurrence_endcondition", 1);
                }

                // Outlook recurrence kinds map to server types 1 to 7: daily, every weekday,
                // weekly, monthly by day, monthly by nth weekday, yearly by day, yearly by nth
                // weekday.
                switch (olPattern.RecurrenceType)
                {
                    case Outlook.OlRecurrenceType.olRecursDaily:
                        x.AppendField("recurrence_type", 1);
                        x.AppendField("n_days", (uint)olPattern.Interval);
                        break;
                    case Outlook.OlRecurrenceType.olRecursWeekly:
                        // For Every n weeks if n = 0 every weekday
                        if (olPattern.DayOfWeekMask == OL_WEEKDAYS && olPattern.Interval == 0)
                        {
                            x.AppendField("recurrence_type", 2);
                        }
                        else
                        {
                            x.AppendField("recurrence_type", 3);
                            // The Outlook weekday bit mask is sent unchanged, so the pull side can
                            // cast it back directly.
                            x.AppendField("weekday", (uint)olPattern.DayOfWeekMask);
                            x.AppendField("n_weeks", (uint)olPattern.Interval);
                        }
                        break;
                    case Outlook.OlRecurrenceType.olRecursMonthly:
                        x.AppendField("recurrence_type", 4);
                        x.AppendField("n_months", (uint)olPattern.Interval);
                        x.AppendField("day_of_month", (uint)olPattern.DayOfMonth);
                        break;
                    case Outlook.OlRecurrenceType.olRecursMonthNth:
                        x.AppendField("recurrence_type", 5);
                        // Outlook numbers the week instance and the month from 1 while the server
                        // fields are zero-based, so one is subtracted here and added back on the
                        // pull side.
                        x.AppendField("week_of_month", (uint)(olPattern.Instance - 1));
                        x.AppendField("n_months", (uint)olPattern.Interval);
                        // Counts how many halvings bring the mask down to 1, which is the bit
                        // position of a single day. With Sunday as bit value 1, Wednesday's mask
                        // of 8 gives 3, and the pull side rebuilds 8 by doubling 1 three times.
                        int olDayOfWeek = 0;
                        for (int i = (int)olPattern.DayOfWeekMask; i > 1; i /= 2)
                            olDayOfWeek++;
                        x.AppendField("day_of_week", (uint)olDayOfWeek);
                        break;
                    case Outlook.OlRecurrenceType.olRecursYearly:
                        x.AppendField("recurrence_type", 6);
                        // The yearly interval is sent as "n_months", and the pull side puts it
                        // back into Interval unchanged.
                        x.AppendField("n_months", (uint)olPattern.Interval);
                        x.AppendField("day_of_month", (uint)olPattern.DayOfMonth);
                        // Months are sent zero-based, so March (3) is sent as 2 and gets one added
                        // back on the pull side.
                        x.AppendField("month_of_year", (uint)(olPattern.MonthOfYear - 1));
                        break;
                    case Outlook.OlRecurrenceType.olRecursYearNth:
                        x.AppendField("recurrence_type", 7);
                        x.AppendField("month_of_year", (uint)(olPattern.MonthOfYear - 1));
                        x.AppendField("week_of_month", (uint)(olPattern.Instance - 1));
                        x.AppendField("n_months", (uint)olPattern.Interval);
                        olDayOfWeek = 0;
                        for (int i = (int)olPattern.DayOfWeekMask; i > 1; i /= 2)
                            olDayOfWeek++;
                        x.AppendField("day_of_week", (uint)olDayOfWeek);
                        break;
                }

                // The pattern is a separate COM object from the task and is released once it has
                // been read.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(olPattern);
            }
            else
                x.AppendField("recurrence_type", 0);

            x.CloseKey();
            string response = "";

            if (connection.Submit("put " + Url, x.Data(), ref response))
            {
                // The reply's "url" becomes the pair's server id, which ties a pushed new item to
                // the server copy it created.
                CSyncData item = m_Cache.FindByDeviceId(((Outlook._TaskItem)OlItem).EntryID);
                item.DeviceDate = ((Outlook._TaskItem)OlItem).LastModificationTime;

                int index = response.IndexOf("\r\n");
                response = response.Substring(index + 2);

                XmlDocument newItem = new XmlDocument();
                newItem.LoadXml(response);

                XmlNode newEvent = newItem.FirstChild;
                item.ServerDate = DateTime.Parse(newEvent["modified"].InnerText);
                item.ServerId = newEvent["url"].InnerText;
                item.bSeenInServer = true;
                item.bSeenInDevice = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overwrites the task from the server entry. The recurrence pattern is cleared before any
        /// new pattern is applied, so a task that stopped recurring on the server loses its pattern
        /// here. It then saves and records the pair as seen on both sides.
        /// </summary>
        private bool SyncPullTask(Outlook.TaskItem OlItem, ref XmlNode node, string Url)
        {
            ((Outlook._TaskItem)OlItem).Subject = node["subject"].InnerText;
            ((Outlook._TaskItem)OlItem).Body = node["notes"].InnerText;
            ((Outlook._TaskItem)OlItem).Categories = node["categories"].InnerText;
            ((Outlook._TaskItem)OlItem).ReminderSet = (uint.Parse(node["reminder_type"].InnerText) == 0 ? false : true);
            ((Outlook._TaskItem)OlItem).PercentComplete = int.Parse(node["event_type"].InnerText);
            uint s = uint.Parse(node["event_status"].InnerText);
            // Server status codes 0 to 4 map to Outlook task states. Any other code leaves the
            // status unchanged.
            switch (s)
            {
                case 0: ((Outlook._TaskItem)OlItem).Status = Outlook.OlTaskStatus.olTaskNotStarted;
                    break;
                case 1: ((Outlook._TaskItem)OlItem).Status = Outlook.OlTaskStatus.olTaskInProgress;
                    break;
                case 2: ((Outlook._TaskItem)OlItem).Status = Outlook.OlTaskStatus.olTaskWaiting;
                    break;
                case 3: ((Outlook._TaskItem)OlItem).Status = Outlook.OlTaskStatus.olTaskDeferred;
                    break;
                case 4: ((Outlook._TaskItem)OlItem).Status = Outlook.OlTaskStatus.olTaskComplete;
                    break;
            }
            ((Outlook._TaskItem)OlItem).ClearRecurrencePattern();

            // A "nodue" value of 1 rebuilds the due date from start plus duration. For example,
            // start 09:00 and duration 5400 give a due time of 10:30.
            if (Int16.Parse(node["nodue"].InnerText) == 1)
            {
                DateTime start = DateTime.Parse(node["start"].InnerText);
                uint duration = uint.Parse(node["duration"].InnerText);
                DateTime due = start.AddSeconds(duration);
                ((Outlook._TaskItem)OlItem).StartDate = start;
                ((Outlook._TaskItem)OlItem).DueDate = due;
            }
            else
            {
                // Both dates are set to the same marker that the push side tests for, so the task
                // reads as having no due date when it goes out again.
                DateTime due = System.DateTime.FromOADate(949998);    // taken from winpim sdk
                ((Outlook._TaskItem)OlItem).DueDate = due;
                ((Outlook._TaskItem)OlItem).StartDate = due;
            }

            int p = int.Parse(node["priority"].InnerText);
            // Priority codes 0 to 2 map to low, normal and high. Other values leave the importance
            // unchanged.
            switch (p)
            {
                case 0: ((Outlook._TaskItem)OlItem).Importance = Outlook.OlImportance.olImportanceLow; break;
                case 1: ((Outlook._TaskItem)OlItem).Importance = Outlook.OlImportance.olImportanceNormal; break;
                case 2: ((Outlook._TaskItem)OlItem).Importance = Outlook.OlImportance.olImportanceHigh; break;
            }

            uint recurrencetype = uint.Parse(node["recurrence_type"].InnerText);
            if (recurrencetype > 0)
            {
                Outlook.RecurrencePattern olPattern = ((Outlook._TaskItem)OlItem).GetRecurrencePattern();
                if (olPattern != null)
                {
                    switch (recurrencetype)
                    {
                        case 1:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursDaily;
                            olPattern.Interval = int.Parse(node["n_days"].InnerText);
                            break;
                        case 2:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                            olPattern.DayOfWeekMask = OL_WEEKDAYS;
                            break;
                        case 3:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                            olPattern.Interval = int.Parse(node["n_weeks"].InnerText);
                            olPattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)uint.Parse(node["weekday"].InnerText);
                            break;
                        case 4:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursMonthly;
                            olPattern.Interval = int.Parse(node["n_months"].InnerText);
                            olPattern.DayOfMonth = int.Parse(node["day_of_month"].InnerText);
                            break;
                        case 5:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursMonthNth;
                            olPattern.Interval = int.Parse(node["n_months"].InnerText);
                            olPattern.Instance = int.Parse(node["week_of_month"].InnerText) + 1;
                            int dayMask = 1;
                            // The weekday mask is rebuilt as a power of two. For example, a
                            // day_of_week of 3 gives 1*2*2*2 = 8.
                            for (uint day = 0; day < uint.Parse(node["day_of_week"].InnerText); day++)
                                dayMask *= 2;
                            olPattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)dayMask;
                            break;
                        case 6:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearly;
                            olPattern.Interval = int.Parse(node["n_months"].InnerText);
                            olPattern.MonthOfYear = int.Parse(node["month_of_year"].InnerText) + 1;
                            olPattern.DayOfMonth = int.Parse(node["day_of_month"].InnerText);
                            break;
                        case 7:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearNth;
                            olPattern.Interval = int.Parse(node["n_months"].InnerText);
                            olPattern.Instance = int.Parse(node["week_of_month"].InnerText) + 1;
                            olPattern.MonthOfYear = int.Parse(node["month_of_year"].InnerText) + 1;
                            dayMask = 1;
                            for (uint day = 0; day < uint.Parse(node["day_of_week"].InnerText); day++)
                                dayMask *= 2;
                            olPattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)dayMask;
                            break;
                    }
                    // A missing or unparseable end field is swallowed, which leaves the pattern
                    // with no end date.
                    try
                    {
                        switch (uint.Parse(node["recurrence_endcondition"].InnerText))
                        {
                            case 1:
                                olPattern.PatternEndDate = DateTime.Parse(node["recurrence_end"].InnerText); break;
                        }
                    }
                    catch { }

                    System.Runtime.InteropServices.Marshal.ReleaseComObject(olPattern);
                }
            }
            ((Outlook._TaskItem)OlItem).Save();

            // The entry id is read after Save, so the cache pairs the server url with the id
            // Outlook assigned to the item.
            m_Cache.SeenInDevice(((Outlook._TaskItem)OlItem).EntryID, Url);
            CSyncData item = m_Cache.FindByDeviceId(((Outlook._TaskItem)OlItem).EntryID);
            item.DeviceDate = System.DateTime.Now;
            item.ServerDate = DateTime.Parse(node["modified"].InnerText);
            item.bSeenInServer = true;
            item.bSeenInDevice = true;
            return false;
        }

        /// <summary>
        /// Sends subject, notes, location, busy status, duration, all-day flag, start and
        /// recurrence. On success it records Outlook's modification time, plus the server date and
        /// url from the reply, and marks the pair seen on both sides.
        /// </summary>
        private bool SyncPushEvent(Outlook.AppointmentItem OlItem, string Url)
        {
            FenveRen.Utilities.XmlOutBuf x = new XmlOutBuf();
            x.OpenKey("event");

            x.AppendField("subject", ((Outlook._AppointmentItem)OlItem).Subject);
            x.AppendField("categories", ((Outlook._AppointmentItem)OlItem).Categories);
            x.AppendField("lurl", ((Outlook._AppointmentItem)OlItem).EntryID);

            x.AppendField("tzoffset", m_tzOffset);
            x.AppendField("notes", ((Outlook._AppointmentItem)OlItem).Body);
            x.AppendField("location", ((Outlook._AppointmentItem)OlItem).Location);
            x.AppendField("event_status", (uint)((Outlook._AppointmentItem)OlItem).BusyStatus);

            // Outlook keeps duration in minutes and the server in seconds. For example, 90 minutes
            // is sent as 5400.
            x.AppendField("duration", (uint)(((Outlook._AppointmentItem)OlItem).Duration * 60));
            x.AppendField("allday", ((Outlook._AppointmentItem)OlItem).AllDayEvent);
            x.AppendField("start", ((Outlook._AppointmentItem)OlItem).Start);

            if (((Outlook._AppointmentItem)OlItem).IsRecurring)
            {
                Outlook.RecurrencePattern olPattern = ((Outlook._AppointmentItem)OlItem).GetRecurrencePattern();

                // The count and end date are always sent. The end condition is 0 when there is no
                // end date and 1 otherwise.
                x.AppendField("recurrence_count", (uint)olPattern.Occurrences);
                x.AppendField("recurrence_end", olPattern.PatternEndDate);
                if (olPattern.NoEndDate)
                    x.AppendField("recurrence_endcondition", 0);
                else
                    x.AppendField("recurrence_endcondition", 1);

                switch (olPattern.RecurrenceType)
                {
                    case Outlook.OlRecurrenceType.olRecursDaily:
                        x.AppendField("recurrence_type", 1);
                        x.AppendField("n_days", (uint)olPattern.Interval);
                        break;
                    case Outlook.OlRecurrenceType.olRecursWeekly:
                        // For Every n weeks if n = 0 every weekday
                        if (olPattern.DayOfWeekMask == OL_WEEKDAYS && olPattern.Interval == 0)
                            x.AppendField("recurrence_type", 2);
                        else
                        {
                            x.AppendField("recurrence_type", 3);
                            // Unlike the task push, the mask and interval are sent as signed
                            // numbers here.
                            x.AppendField("weekday", (int)olPattern.DayOfWeekMask);
                            x.AppendField("n_weeks", olPattern.Interval);
                        }
                        break;
                    case Outlook.OlRecurrenceType.olRecursMonthly:
                        x.AppendField("recurrence_type", 4);
                        x.AppendField("n_months", (uint)olPattern.Interval);
                        x.AppendField("day_of_month", (uint)olPattern.DayOfMonth);
                        break;
                    case Outlook.OlRecurrenceType.olRecursMonthNth:
                        x.AppendField("recurrence_type", 5);
                        x.AppendField("week_of_month", (uint)(olPattern.Instance - 1));
                        x.AppendField("n_months", (uint)olPattern.Interval);
                        int olDayOfWeek = 0;
                        for (int i = (int)olPattern.DayOfWeekMask; i > 1; i /= 2)
                            olDayOfWeek++;
                        x.AppendField("day_of_week", (uint)olDayOfWeek);
                        break;
                    case Outlook.OlRecurrenceType.olRecursYearly:
                        x.AppendField("recurrence_type", 6);
                        x.AppendField("n_months", (uint)olPattern.Interval);
                        x.AppendField("day_of_month", (uint)olPattern.DayOfMonth);
                        x.AppendField("month_of_year", (uint)(olPattern.MonthOfYear - 1));
                        break;
                    case Outlook.OlRecurrenceType.olRecursYearNth:
                        x.AppendField("recurrence_type", 7);
                        x.AppendField("month_of_year", (uint)(olPattern.MonthOfYear - 1));
                        x.AppendField("week_of_month", (uint)(olPattern.Instance - 1));
                        x.AppendField("n_months", (uint)olPattern.Interval);
                        olDayOfWeek = 0;
                        for (int i = (int)olPattern.DayOfWeekMask; i > 1; i /= 2)
                            olDayOfWeek++;
                        x.AppendField("day_of_week", (uint)olDayOfWeek);
                        break;
                }
                
                System.Runtime.InteropServices.Marshal.ReleaseComObject(olPattern);
            }
            else
                x.AppendField("recurrence_type", 0);

            x.CloseKey();
            string response = "";
            if (connection.Submit("put " + Url, x.Data(), ref response))
            {
                CSyncData item = m_Cache.FindByDeviceId(((Outlook._AppointmentItem)OlItem).EntryID);
                item.DeviceDate = ((Outlook._AppointmentItem)OlItem).LastModificationTime;

                int index = response.IndexOf("\r\n");
                XmlDocument newItem = new XmlDocument();
                newItem.LoadXml(response.Substring(index + 2));
                item.ServerDate = DateTime.Parse(newItem.FirstChild["modified"].InnerText);
                item.ServerId = newItem.FirstChild["url"].InnerText;
                item.bSeenInServer = true;
                item.bSeenInDevice = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overwrites the appointment from the server entry: the recurrence is cleared first, then
        /// duration, start and all-day are set, and a new pattern is built when the type is above
        /// 0. It then saves and records the pair as seen on both sides.
        /// </summary>
        private bool SyncPullEvent(Outlook.AppointmentItem OlItem, ref XmlNode node, string Url)
        {
            ((Outlook._AppointmentItem)OlItem).Subject = node["subject"].InnerText;
            ((Outlook._AppointmentItem)OlItem).Body = node["notes"].InnerText;
            ((Outlook._AppointmentItem)OlItem).ReminderSet = (uint.Parse(node["reminder_type"].InnerText) == 0 ? false : true);
            ((Outlook._AppointmentItem)OlItem).Location = node["location"].InnerText;
            ((Outlook._AppointmentItem)OlItem).BusyStatus = (Outlook.OlBusyStatus)uint.Parse(node["event_status"].InnerText);
            ((Outlook._AppointmentItem)OlItem).Categories = node["categories"].InnerText;

            DateTime start = DateTime.Parse(node["start"].InnerText);
            ((Outlook._AppointmentItem)OlItem).ClearRecurrencePattern();
            ((Outlook._AppointmentItem)OlItem).Duration = Math.Abs(int.Parse(node["duration"].InnerText) / 60);
            ((Outlook._AppointmentItem)OlItem).Start = start;
            ((Outlook._AppointmentItem)OlItem).AllDayEvent = (int.Parse(node["allday"].InnerText) == 1);

            uint recurrencetype = uint.Parse(node["recurrence_type"].InnerText);
            if (recurrencetype > 0)
            {
                Outlook.RecurrencePattern olPattern = ((Outlook._AppointmentItem)OlItem).GetRecurrencePattern();
                if (olPattern != null)
                {
                    // The pattern's start time follows the item's start, so each occurrence begins
                    // at the same time of day.
                    olPattern.StartTime = start;
                    switch (recurrencetype)
                    {
                        case 1:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursDaily;
                            olPattern.Interval = int.Parse(node["n_days"].InnerText);
                            break;
                        case 2:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                            olPattern.DayOfWeekMask = OL_WEEKDAYS;
                            break;
                        case 3:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                            olPattern.Interval = int.Parse(node["n_weeks"].InnerText);
                            olPattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)int.Parse(node["weekday"].InnerText);
                            break;
                        case 4:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursMonthly;
                            olPattern.Interval = int.Parse(node["n_months"].InnerText);
                            olPattern.DayOfMonth = int.Parse(node["day_of_month"].InnerText);
                            break;
                        case 5:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursMonthNth;
                            olPattern.Interval = int.Parse(node["n_months"].InnerText);
                            olPattern.Instance = int.Parse(node["week_of_month"].InnerText) + 1;
                            int dayMask = 1;
                            for (uint day = 0; day < uint.Parse(node["day_of_week"].InnerText); day++)
                                dayMask *= 2;
                            olPattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)dayMask;
                            break;
                        case 6:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearly;
                            olPattern.Interval = int.Parse(node["n_months"].InnerText);
                            olPattern.MonthOfYear = int.Parse(node["month_of_year"].InnerText) + 1;
                            olPattern.DayOfMonth = int.Parse(node["day_of_month"].InnerText);
                            break;
                        case 7:
                            olPattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearNth;
                            olPattern.Interval = int.Parse(node["n_months"].InnerText);
                            olPattern.Instance = int.Parse(node["week_of_month"].InnerText) + 1;
                            olPattern.MonthOfYear = int.Parse(node["month_of_year"].InnerText) + 1;
                            dayMask = 1;
                            for (uint day = 0; day < uint.Parse(node["day_of_week"].InnerText); day++)
                                dayMask *= 2;
                            olPattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)dayMask;
                            break;
                    }

                    // End condition 1 sets an end date and 2 sets an occurrence count. Any other
                    // value leaves the pattern with no end.
                    switch (int.Parse(node["recurrence_endcondition"].InnerText))
                    {
                        case 1: 
                            olPattern.PatternEndDate = DateTime.Parse(node["recurrence_end"].InnerText);
                            break;
                        case 2: olPattern.Occurrences = int.Parse(node["recurrence_count"].InnerText); break;
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(olPattern);
                }
            }
            ((Outlook._AppointmentItem)OlItem).Save();

            m_Cache.SeenInDevice(((Outlook._AppointmentItem)OlItem).EntryID, Url);
            CSyncData item = m_Cache.FindByDeviceId(((Outlook._AppointmentItem)OlItem).EntryID);
            item.DeviceDate = System.DateTime.Now;
            item.ServerDate = DateTime.Parse(node["modified"].InnerText);
            item.bSeenInServer = true;
            item.bSeenInDevice = true;
            return false;
        }
   
        /// <summary>
        /// Resets the five-minute timer, so no periodic pass is due right away, and loads the
        /// cache. It returns false only when there is no connector.
        /// </summary>
        public bool Init()
        {
            m_LastConnected = System.DateTime.Now;
            LoadCache();
            if (connection == null)
                return false;
            return true;
        }

        /// <summary>
        /// Going online only clears the flag; Run connects on its next call.
        /// </summary>
        public void Connect()
        {
            if (!m_bWorkOffline)
                return;
            m_bWorkOffline = false;
        }

        /// <summary>
        /// Going offline also forces the login dialog on the next connect, so the user can change
        /// the account details.
        /// </summary>
        public void Disconnect()
        {
            if (m_bWorkOffline)
                return;
            m_bWorkOffline = true;
            m_bForceLoginCheck = true;
        }

        /// <summary>
        /// Checked between items and between scans, so a shutdown or going offline ends a pass
        /// partway through.
        /// </summary>
        private bool stopSync()
        {
            return (m_bShutdown || m_bWorkOffline);
        }

        /// <summary>
        /// Closes the shared connector and drops it, so isOnline returns false from then on.
        /// </summary>
        private void Release()
        {
            if (connection != null)
                connection.Close();
            connection = null;
        }

        /// <summary>
        /// Each call does at most one stage of setup before returning: it closes the connection
        /// when offline, calls Init when there is no connector, or reconnects when the connection
        /// is closed. Once connected it handles version changes and resets, runs a pass when one is
        /// due, and then reads notifications.
        /// </summary>
        public void Run()
        {
            // A user who went offline while connected has the connection closed here, before the
            // early return below.
            if (m_bWorkOffline && isOnline())
                Stop();

            if (m_bWorkOffline)
            {
                // stop anything because we are not connected
                return;
            }

            if (connection == null)
            {
                Init();
                return;
            }

            // A reconnect uses up this call, so the first pass after it starts on the next Run
            // call at the earliest.
            if (!connection.IsConnected())
            {
                OpenConnection();
                return;
            }

            // A stored version that differs from the running one shows a notice and forces a full
            // reset, after which every folder is pulled again from the server.
            if (m_Version != CFTGate.FTGOC_VERSION)
            {
                MessageBox.Show("Your LanvoLin version has changed\nData will now be synchronised with the server.",
                    "LanvoLin", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                m_bReset = true;
            }

            if (m_bReset)
            {
                m_bReset = false;
                DoReset();
            }

            // A queued folder url keeps passes coming until the queue is empty, since each pass
            // takes only one url.
            if (m_PendingUpdates.Count > 0)
                m_bNeedSync = true;

            // A pass is due once the last one is over five minutes old. For example, a pass that
            // ended at 10:00 makes another due on any call after 10:05.
            if (m_LastConnected.AddMinutes(5) < System.DateTime.Now)
                m_bNeedSync = true;

            if (m_bNeedSync)
            {
                if (!m_bSyncing)
                {
                    m_bNeedSync = false;
                    // A pass that throws still ends, so later requests are not dropped.
                    try
                    {
                        SyncProcess();
                    }
                    finally
                    {
                        m_bSyncing = false;
                    }
                }
            }
            // Notifications are read after the pass, so any sync they request runs on a later Run
            // call.
            UpdatePeek();
        }

        /// <summary>
        /// Gives the connector its per-call Timer call, then handles every waiting notification
        /// until there are none left or a shutdown is flagged.
        /// </summary>
        private void UpdatePeek()
        {
            connection.Timer();

            Notification notify = new Notification();

            while (connection.GetNotification(ref notify) && !m_bShutdown)
            {
                switch (notify.Type)
                {
                    case Notification.CALLBACKTYPE.kMapiServerConnectionChange:
                        // A change in the server connection requests a full pass.
                        Sync();
                        break;

                    case Notification.CALLBACKTYPE.kMapiServerItemNew:
                    case Notification.CALLBACKTYPE.kMapiServerItemStore:
                    case Notification.CALLBACKTYPE.kMapiServerItemRead:
                    case Notification.CALLBACKTYPE.kMapiServerFolderChange:
                    case Notification.CALLBACKTYPE.kMapiServerFolderStore:
                    case Notification.CALLBACKTYPE.kMapiServerFolderNew:
                    case Notification.CALLBACKTYPE.kMapiServerFolderRead:
                    case Notification.CALLBACKTYPE.kMapiServerFolderParentChange:
                        // These notifications are only traced and trigger no sync.
                        Trace.Write("Notification (general) ");
                        Trace.Write(notify.Type);
                        Trace.Write(" ");
                        Trace.WriteLine(notify.Url);
                        break;

                    // A removal deletes the Outlook copy of the cached item.
                    case Notification.CALLBACKTYPE.kMapiServerItemRemoved:
                        Trace.Write("Notification (delete) ");
                        Trace.Write(notify.Type);
                        Trace.Write(" ");
                        Trace.WriteLine(notify.Url);
                        // The cached pair links the server url to an Outlook entry id. The search
                        // covers every direct subfolder of "Public", deletes the first match and
                        // drops the pair. When no item matches, the pair stays in the cache.
                        CSyncData item = m_Cache.FindByServerId(notify.Url);
                        if (item != null)
                        {
                            string deviceUrl = item.DeviceId;
                            if (deviceUrl != null)
                            {
                                Outlook.Folders folders = m_Public.Folders;
                                Outlook.MAPIFolder olFolder = ((Outlook._Folders)folders).GetFirst();
                                bool found = false;
                                while (olFolder != null && !found)
                                {
                                    COutlookItems items = new COutlookItems(olFolder.Items, m_Outlook);
                                    bool anotheritem = items.First();
                                    while (anotheritem && !found)
                                    {
                                        if (items.EntryId() == deviceUrl)
                                        {
                                            items.Delete();
                                            found = true;
                                            m_Cache.RemoveDeviceId(deviceUrl);
                                        }
                                        anotheritem = items.Next();
                                    }

                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(olFolder);
                                    olFolder = ((Outlook._Folders)folders).GetNext();
                                }
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
                            }
                        }
                        break;

                    case Notification.CALLBACKTYPE.kMapiServerFolderNameChange:
                    case Notification.CALLBACKTYPE.kMapiServerFolderRemove:
                    case Notification.CALLBACKTYPE.kMapiServerFolderMove:
                        {
                            // Cuts the url back to its parent unless its last slash is also the
                            // first one at or after index 3. For example, "/calendar/d/m/Work"
                            // becomes "/calendar/d/m", while "/calendar/Work" stays as it is. The
                            // url is then queued and a pass is requested.
                            string Url = notify.Url;
                            int lastslash = Url.LastIndexOf('/');
                            if (lastslash != Url.IndexOf('/', 3))
                                Url = Url.Substring(0, lastslash);

                            SyncObject(Url);

                            m_bNeedSync = true;
                            break;
                        }
                }
            }
        }
    }
}
