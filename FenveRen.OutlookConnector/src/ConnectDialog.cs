/*
 * Lets the user edit the connection settings kept in the current user's registry. OnLoad fills the
 * controls from the stored values, and the OK button's handler copies what was entered into the
 * public fields and writes it back. AppName and Error must be set before the form loads, since
 * OnLoad reads both.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using FenveRen.Utilities;

namespace FenveRen.OutlookConnector
{
	/// <summary>
	/// Asks for the server, port, user name and password, showing Error above them. OK stores
	/// them under HKCU\SOFTWARE\FenveRenTechnology\AppName, the password encrypted with AppName as
	/// its key, and sets accountChanged when the server or user name differs from what was stored.
	/// </summary>
	public class ConnectDialog : System.Windows.Forms.Form
	{
		public string AppName="";
		public string Error="";
		public string Server="";
		public int Port=8090;
		public string UserName="";
		public string Password="";
		public bool accountChanged=false;

		private System.Windows.Forms.Label lblError;
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.Label lblPort;
		private System.Windows.Forms.Label lblUserName;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtServer;
		private System.Windows.Forms.NumericUpDown numPort;
		private System.Windows.Forms.TextBox txtUserName;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public ConnectDialog()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblError = new System.Windows.Forms.Label();
			this.lblServer = new System.Windows.Forms.Label();
			this.lblPort = new System.Windows.Forms.Label();
			this.lblUserName = new System.Windows.Forms.Label();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.numPort = new System.Windows.Forms.NumericUpDown();
			this.txtUserName = new System.Windows.Forms.TextBox();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numPort)).BeginInit();
			this.SuspendLayout();
			// 
			// lblError
			// 
			this.lblError.ForeColor = System.Drawing.Color.Red;
			this.lblError.Location = new System.Drawing.Point(12, 9);
			this.lblError.Name = "lblError";
			this.lblError.Size = new System.Drawing.Size(290, 30);
			// 
			// lblServer
			// 
			this.lblServer.Location = new System.Drawing.Point(12, 45);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(80, 20);
			this.lblServer.Text = "Server";
			// 
			// txtServer
			// 
			this.txtServer.Location = new System.Drawing.Point(100, 42);
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(202, 20);
			this.txtServer.TabIndex = 0;
			// 
			// lblPort
			// 
			this.lblPort.Location = new System.Drawing.Point(12, 71);
			this.lblPort.Name = "lblPort";
			this.lblPort.Size = new System.Drawing.Size(80, 20);
			this.lblPort.Text = "Port";
			// 
			// numPort
			// 
			this.numPort.Location = new System.Drawing.Point(100, 68);
			this.numPort.Maximum = 65535;
			this.numPort.Minimum = 1;
			this.numPort.Name = "numPort";
			this.numPort.Size = new System.Drawing.Size(80, 20);
			this.numPort.TabIndex = 1;
			this.numPort.Value = 8090;
			// 
			// lblUserName
			// 
			this.lblUserName.Location = new System.Drawing.Point(12, 97);
			this.lblUserName.Name = "lblUserName";
			this.lblUserName.Size = new System.Drawing.Size(80, 20);
			this.lblUserName.Text = "User name";
			// 
			// txtUserName
			// 
			this.txtUserName.Location = new System.Drawing.Point(100, 94);
			this.txtUserName.Name = "txtUserName";
			this.txtUserName.Size = new System.Drawing.Size(202, 20);
			this.txtUserName.TabIndex = 2;
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(12, 123);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(80, 20);
			this.lblPassword.Text = "Password";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(100, 120);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(202, 20);
			this.txtPassword.TabIndex = 3;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(146, 152);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(227, 152);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			// 
			// ConnectDialog
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(314, 187);
			this.Controls.Add(this.lblError);
			this.Controls.Add(this.lblServer);
			this.Controls.Add(this.txtServer);
			this.Controls.Add(this.lblPort);
			this.Controls.Add(this.numPort);
			this.Controls.Add(this.lblUserName);
			this.Controls.Add(this.txtUserName);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ConnectDialog";
			this.Text = "LanvoLin - Connect";
			this.Load += new System.EventHandler(this.OnLoad);
			((System.ComponentModel.ISupportInitialize)(this.numPort)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Opens the key for AppName, creating it when absent, so both handlers also work on a
		/// first run; each call returns a new handle.
		/// </summary>
		private RegistryKey SettingsKey()
		{
			return Registry.CurrentUser.CreateSubKey("SOFTWARE\\FenveRenTechnology\\"+AppName);
		}

		/// <summary>
		/// The fields start with what is stored.
		/// </summary>
		private void OnLoad(object sender, System.EventArgs e)
		{
			RegistryKey key=SettingsKey();
			lblError.Text=Error;
			txtServer.Text=key.GetValue("Server","").ToString();
			// A missing value falls back to 8090; a stored number outside 1 to 65535 would make
			// the Value setter throw.
			numPort.Value=int.Parse(key.GetValue("port",8090).ToString());
			txtUserName.Text=key.GetValue("UserName","").ToString();
			string password=key.GetValue("password","").ToString();
			// Skipped when empty, so Decrypt only gets text that Encrypt wrote.
			if(password!="")
				txtPassword.Text=StringHandling.Decrypt(password,AppName);
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			RegistryKey key=SettingsKey();
			// Server and user name are trimmed, while the password keeps its spaces.
			Server=txtServer.Text.Trim();
			Port=(int)numPort.Value;
			UserName=txtUserName.Text.Trim();
			Password=txtPassword.Text;
			// Compared before the writes below replace the stored values; changing only the port
			// or password leaves this false.
			accountChanged=(Server!=key.GetValue("Server","").ToString() || UserName!=key.GetValue("UserName","").ToString());
			key.SetValue("Server",Server);
			key.SetValue("port",Port);
			key.SetValue("UserName",UserName);
			key.SetValue("password",StringHandling.Encrypt(Password,AppName));
		}
	}
}
