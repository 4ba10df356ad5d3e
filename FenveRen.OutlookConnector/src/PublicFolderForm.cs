/*
 * Shows a pane listing the folder entries recorded under the add-in's registry key and links them
 * to Outlook folders. OnLoad opens the registry key that onActivate later reads to rebuild the
 * list each time the form is shown. Checking or unchecking an entry goes through
 * CFTGate.SetMonitorState and then reloads the list. Two 500 ms timers run: timer1 retries the
 * load while the add-in is offline, and statusTimer keeps the buttons in step with the add-in's
 * state. The buttons forward to AddinModule's Connect, Disconnect and DoRefresh.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using AddinExpress.OL;


namespace FenveRen.OutlookConnector
{
	/// <summary>
	/// Summary description for PublicFolderForm.
	/// </summary>
	public class PublicFolderForm : AddinExpress.OL.ADXOlForm
	{
		private System.Windows.Forms.Label txtVersion;
		private System.Windows.Forms.Button btnSync;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader colFolder;
		private System.Windows.Forms.ColumnHeader colFTGFolder;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.ColumnHeader colOwner;
		private System.Windows.Forms.ColumnHeader colStatus;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Written only by onStatusTimerTick. btnConnectToggle_Click reads it to choose between
		/// Connect and Disconnect.
		/// </summary>
		private bool connected=false;
		/// <summary>
		/// Stays null until OnLoad runs, and onActivate dereferences it.
		/// </summary>
		private Microsoft.Win32.RegistryKey m_rkey;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Button btnConnectToggle;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Timer statusTimer;
		private bool ignoreChanges=false;
		public PublicFolderForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PublicFolderForm));
			this.txtVersion = new System.Windows.Forms.Label();
			this.btnSync = new System.Windows.Forms.Button();
			this.listView1 = new System.Windows.Forms.ListView();
			this.colStatus = new System.Windows.Forms.ColumnHeader();
			this.colFolder = new System.Windows.Forms.ColumnHeader();
			this.colFTGFolder = new System.Windows.Forms.ColumnHeader();
			this.colOwner = new System.Windows.Forms.ColumnHeader();
			this.panel1 = new System.Windows.Forms.Panel();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.btnConnectToggle = new System.Windows.Forms.Button();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.statusTimer = new System.Windows.Forms.Timer(this.components);
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// txtVersion
			// 
			this.txtVersion.AutoSize = true;
			this.txtVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.txtVersion.Location = new System.Drawing.Point(12, 9);
			this.txtVersion.Name = "txtVersion";
			this.txtVersion.Size = new System.Drawing.Size(159, 13);
			this.txtVersion.TabIndex = 0;
			this.txtVersion.Text = "LanvoLin";
			// 
			// btnSync
			// 
			this.btnSync.BackColor = System.Drawing.SystemColors.Control;
			this.btnSync.Location = new System.Drawing.Point(15, 35);
			this.btnSync.Name = "btnSync";
			this.btnSync.Size = new System.Drawing.Size(174, 23);
			this.btnSync.TabIndex = 1;
			this.btnSync.Text = "Synchronize Account";
			this.btnSync.UseVisualStyleBackColor = false;
			this.btnSync.Click += new System.EventHandler(this.btnSync_Click);
			// 
			// listView1
			// 
			this.listView1.CheckBoxes = true;
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colStatus,
            this.colFolder,
            this.colFTGFolder,
            this.colOwner});
			this.listView1.FullRowSelect = true;
			this.listView1.Location = new System.Drawing.Point(0, 70);
			this.listView1.Margin = new System.Windows.Forms.Padding(3, 70, 3, 3);
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(691, 389);
			this.listView1.SmallImageList = this.imageList1;
			this.listView1.TabIndex = 2;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.onCheckChanged);
			// 
			// colStatus
			// 
			this.colStatus.Text = "Connect";
			this.colStatus.Width = 65;
			// 
			// colFolder
			// 
			this.colFolder.Text = "Outlook Folder";
			this.colFolder.Width = 114;
			// 
			// colFTGFolder
			// 
			this.colFTGFolder.Text = "FenveRen Folder";
			this.colFTGFolder.Width = 134;
			// 
			// colOwner
			// 
			this.colOwner.Text = "Owner";
			this.colOwner.Width = 186;
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.SystemColors.ControlDark;
			this.panel1.Controls.Add(this.btnConnectToggle);
			this.panel1.Controls.Add(this.txtVersion);
			this.panel1.Controls.Add(this.btnSync);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(792, 68);
			this.panel1.TabIndex = 3;
			// 
			// timer1
			// 
			this.timer1.Interval = 500;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// btnConnectToggle
			// 
			this.btnConnectToggle.BackColor = System.Drawing.SystemColors.Control;
			this.btnConnectToggle.Location = new System.Drawing.Point(195, 35);
			this.btnConnectToggle.Name = "btnConnectToggle";
			this.btnConnectToggle.Size = new System.Drawing.Size(75, 23);
			this.btnConnectToggle.TabIndex = 2;
			this.btnConnectToggle.Text = "Connect";
			this.btnConnectToggle.UseVisualStyleBackColor = false;
			this.btnConnectToggle.Click += new System.EventHandler(this.btnConnectToggle_Click);
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "clients.gif");
			this.imageList1.Images.SetKeyName(1, "config.gif");
			this.imageList1.Images.SetKeyName(2, "domains.gif");
			this.imageList1.Images.SetKeyName(3, "events.gif");
			this.imageList1.Images.SetKeyName(4, "help.gif");
			this.imageList1.Images.SetKeyName(5, "filters.gif");
			this.imageList1.Images.SetKeyName(6, "mail.gif");
			this.imageList1.Images.SetKeyName(7, "outbox.gif");
			this.imageList1.Images.SetKeyName(8, "services.gif");
			this.imageList1.Images.SetKeyName(9, "calendar.gif");
			this.imageList1.Images.SetKeyName(10, "contacts.gif");
			this.imageList1.Images.SetKeyName(11, "settings.gif");
			this.imageList1.Images.SetKeyName(12, "notes.gif");
			this.imageList1.Images.SetKeyName(13, "tasks.gif");
			// 
			// statusTimer
			// 
			this.statusTimer.Enabled = true;
			this.statusTimer.Interval = 500;
			this.statusTimer.Tick += new System.EventHandler(this.onStatusTimerTick);
			// 
			// PublicFolderForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(792, 546);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.listView1);
			this.Name = "PublicFolderForm";
			this.Text = "PublicFolderForm";
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResizeEnd += new System.EventHandler(this.onSize);
			this.ADXAfterFormShow += new AddinExpress.OL.ADXOlForm.AfterFormShow_EventHandler(this.onActivate);
			this.Resize += new System.EventHandler(this.onSize);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Opens or creates HKCU\SOFTWARE\FenveRenTechnology\OutlookConnector, so the key exists
		/// before onActivate reads the Folders subkey.
		/// </summary>
		private void OnLoad(object sender, System.EventArgs e)
		{
			// Appended on each Load, so the label shows the version after the designer text.
			txtVersion.Text+=" (V"+CFTGate.FTGOC_VERSION+")";
			// Sizes the list once before any Resize or ResizeEnd event has fired.
			onSize(sender,e);
			// Init references to registry
			RegistryKey rKeySoftwareFenveRen;
			RegistryKey rKeyLocal = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE", true); 
			rKeySoftwareFenveRen=rKeyLocal.CreateSubKey("FenveRenTechnology");
			m_rkey=rKeySoftwareFenveRen.CreateSubKey("OutlookConnector");
			// Closing the parent keys leaves m_rkey open, because it is a separate handle.
			rKeySoftwareFenveRen.Close();
			rKeyLocal.Close();
		}

		private void btnSync_Click(object sender, System.EventArgs e)
		{
			AddinModule addin=(AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			addin.DoRefresh();
			// Reloads the list after the refresh is requested.
			onActivate();
		}

		private void onSize(object sender, System.EventArgs e)
		{
			// Fills the height below the panel with a 10 px margin. For example, a height of 546
			// and a 68 px panel give a 468 px list.
			listView1.Height=this.Height-panel1.Height-10;
			listView1.Width=this.Width-5;
		}
		/// <summary>
		/// Rebuilds the list from the registry; when offline the list is disabled and timer1
		/// retries once after 500 ms.
		/// </summary>
		private void onActivate()
		{
			AddinModule addin=(AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			if(!addin.isOnline())
			{
				listView1.Enabled=false;
				timer1.Enabled=true;
				return;
			}
			listView1.Enabled=true;
			// Suppresses onCheckChanged while items are added with their Checked state preset.
			ignoreChanges=true;
			// CreateSubKey makes an empty Folders key on first use, so a fresh profile shows an
			// empty list instead of failing.
			Microsoft.Win32.RegistryKey rFolders=m_rkey.CreateSubKey("Folders");
			string[] recordedUrls=rFolders.GetSubKeyNames();
			Microsoft.Win32.RegistryKey rFolder;
			listView1.Items.Clear();
			for(int i=0;i<recordedUrls.Length;++i)
			{
				rFolder=rFolders.OpenSubKey(recordedUrls[i],true);
				// Type is used as the image index, so it must fall within the 14 images in
				// imageList1.
				int type=(int)rFolder.GetValue("Type");
				string name=(string)rFolder.GetValue("Name");
				string domain=(string)rFolder.GetValue("Domain");
				string mailbox=(string)rFolder.GetValue("Mailbox");
				// A missing olFolder value reads as "", which means the entry is not linked.
				string olfolder=(string)rFolder.GetValue("olFolder","");
				string olFolderName="";
				if(olfolder!="")
				{
					Outlook.MAPIFolder folder=CFTGate.FindFolder(olfolder);
					// A linked folder that no longer exists is unlinked in the registry and shown
					// unchecked.
					if(folder!=null)
					{
						olFolderName=folder.Name;
						Marshal.ReleaseComObject(folder);
					}
					else
					{
						olfolder="";
						rFolder.SetValue("olFolder",olfolder);
					}
				}
				ListViewItem lvi=new ListViewItem();
				// The Tag holds the registry subkey name that SetMonitorState uses to identify the
				// entry.
				lvi.Tag=recordedUrls[i];
				lvi.ImageIndex=type;
				lvi.Checked=(olfolder!="");
				lvi.SubItems.Add(olFolderName);
				lvi.SubItems.Add(name);
				// The Owner column joins the entry's Mailbox and Domain values with "@".
				lvi.SubItems.Add(mailbox+"@"+domain);
				listView1.Items.Add(lvi);
			}
			ignoreChanges=false;
		}

		/// <summary>
		/// Only user ticks reach here; the list is reloaded after a successful change, and a newly
		/// checked folder triggers a refresh.
		/// </summary>
		private void onCheckChanged(object sender, ItemCheckedEventArgs e)
		{
			if(ignoreChanges)
				return;
			AddinModule addin=(AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			// When SetMonitorState returns false, the list is not reloaded and no refresh is
			// requested.
			if(CFTGate.SetMonitorState((string)e.Item.Tag,e.Item.Checked))
			{
				onActivate();
				if(e.Item.Checked)
					addin.DoRefresh();
			}
		}

		/// <summary>
		/// One-shot retry: the timer disables itself, and onActivate re-enables it while still
		/// offline.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			timer1.Enabled=false;
			onActivate();
		}

		/// <summary>
		/// Polls every 500 ms so the toggle text and the connected flag track the add-in's online
		/// state; Sync is disabled while a sync runs.
		/// </summary>
		private void onStatusTimerTick(object sender, System.EventArgs e)
		{
			AddinModule addin=(AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			if(!addin.isOnline())
			{
				btnConnectToggle.Text="Connect";
				connected=false;
				return;
			}
			
			btnConnectToggle.Text="Disconnect";
			connected=true;
			// This is only reached while online, so btnSync keeps its last state while offline.
			btnSync.Enabled=!addin.isSyncing();
		}
		private void btnConnectToggle_Click(object sender, System.EventArgs e)
		{
			AddinModule addin=(AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
			// The flag is up to one 500 ms status tick old, so it can lag the add-in's actual
			// state.
			if(connected)
				addin.Disconnect();
			else
				addin.Connect();
		}

	}
}
