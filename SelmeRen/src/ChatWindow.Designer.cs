namespace SelmeRen
{
    partial class ChatWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.szIn = new System.Windows.Forms.RichTextBox();
            this.btnSend = new System.Windows.Forms.Button();
            this.szOut = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // szIn
            // 
            this.szIn.Location = new System.Drawing.Point(12, 12);
            this.szIn.Name = "szIn";
            this.szIn.ReadOnly = true;
            this.szIn.Size = new System.Drawing.Size(390, 401);
            this.szIn.TabIndex = 0;
            this.szIn.Text = "";
            this.szIn.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.LinkClicked);
            // 
            // btnSend
            // 
            this.btnSend.Location = new System.Drawing.Point(327, 419);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(75, 23);
            this.btnSend.TabIndex = 1;
            this.btnSend.Text = "Send";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // szOut
            // 
            this.szOut.Location = new System.Drawing.Point(12, 419);
            this.szOut.Name = "szOut";
            this.szOut.Size = new System.Drawing.Size(309, 23);
            this.szOut.TabIndex = 0;
            this.szOut.Text = "";
            // 
            // ChatWindow
            // 
            this.AcceptButton = this.btnSend;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(414, 454);
            this.Controls.Add(this.szOut);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.szIn);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ChatWindow";
            this.Text = "ChatWindow";
            this.Load += new System.EventHandler(this.OnLoad);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClose);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.RichTextBox szIn;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.RichTextBox szOut;
    }
}
