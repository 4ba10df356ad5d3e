/*
 * Runs one chat session's window. On load it fills in a missing session id, cleans the address
 * list and shows it as the title. Incoming messages arrive through AcceptMessage, and presence
 * changes through NotifyChange; both append coloured lines to the read-only transcript box. The
 * Send button appends the typed text to the transcript and passes it to SelmeRen.SendMessage, and
 * closing reports the session to SelmeRen.CloseChat. Callers should set Addresses and SessionId
 * before the form loads, because OnLoad reads them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using FenveRen.Utilities;

namespace SelmeRen
{
    public partial class ChatWindow : Form
    {
        /// <summary>
        /// Comma-separated recipients, reused for every send from this window.
        /// </summary>
        public string Addresses = "";
        public String SessionId = "";

        public ChatWindow()
        {
            InitializeComponent();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            // With no id given, the id becomes the registry computer name (or "unknown") followed
            // by the current time as an OLE Automation date number.
            if (SessionId == "")
            {
                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ComputerName");
                SessionId = (String)rk.GetValue("ComputerName", "unknown");
                rk.Close();
                SessionId += DateTime.Now.ToOADate().ToString();
            }

            Addresses = Addresses.Replace(" ", "");
            // One Replace pass is not enough: ",,," becomes ",," because matches do not overlap,
            // so the loop repeats until no doubled comma is left.
            while (Addresses.IndexOf(",,") != -1)
            {
                Addresses = Addresses.Replace(",,", ",");
            }
            // A lone comma means no recipients, so the title reads "Alert !" and no "Talking to"
            // line is written.
            if (Addresses != ",")
            {
                this.Text = Addresses;
            }
            else
            {
                this.Text = "Alert !";
            }
            szOut.Focus();
            szIn.SelectionFont = new System.Drawing.Font("Tahoma", szOut.SelectionFont.Size, FontStyle.Regular);
            szIn.BackColor = System.Drawing.Color.White;
            szIn.SelectionColor = System.Drawing.Color.CadetBlue;
            szIn.SelectionHangingIndent = 5;
            if (Addresses != ",")
            {
                szIn.Text = "Talking to " + Addresses;
            }
            // Set the current caret position to the end
            szIn.Select(szIn.Text.Length, 0);
            // Scroll it automatically
            szIn.ScrollToCaret();
        }

        private void ToggleBold()
        {
            // SelectionFont is null when the selection spans several fonts, so nothing changes
            // then.
            if(szIn.SelectionFont != null)
            {
                Font currentFont = szIn.SelectionFont;
                FontStyle newFontStyle;
                if (szIn.SelectionFont.Bold == true)
                    newFontStyle = FontStyle.Regular; 
                else
                    newFontStyle = FontStyle.Bold;

                szIn.SelectionFont = new Font(currentFont.FontFamily,currentFont.Size, newFontStyle);
            }
        }
        /// <summary>
        /// The header is written in myColor and the body in black; "\r  " starts the body on a new,
        /// indented line.
        /// </summary>
        public void AddText(String From, String Text, Color myColor)
        {
            String sNow = DateTime.Now.ToShortTimeString();
            szIn.SelectionColor = myColor;
            szIn.AppendText("\n[" + sNow + "] " + From + " said:\r  ");
            szIn.SelectionColor = Color.Black;
            szIn.AppendText(Text);
            szIn.Select(szIn.Text.Length, 0);
            szIn.ScrollToCaret();
        }
        /// <summary>
        /// Unlike the other writers, this adds no leading newline and does not use From.
        /// </summary>
        public void Alert(String From, String Text, Color myColor)
        {
            String sNow = DateTime.Now.ToShortTimeString();
            szIn.SelectionColor = myColor;
            szIn.AppendText("[" + sNow + "] Alert!  ");
            szIn.AppendText(Text);
            szIn.Select(szIn.Text.Length, 0);
            szIn.ScrollToCaret();
        }
        public void AddNotification(String From, String Text, Color myColor)
        {
            String sNow = DateTime.Now.ToShortTimeString();
            szIn.SelectionColor = myColor;
            szIn.AppendText("\n[" + sNow + "] ******** " + From + " " + Text);
            szIn.Select(szIn.Text.Length, 0);
            szIn.ScrollToCaret();
        }
        public void AcceptMessage(String Message)
        {
            // The body is everything after the first blank line. For "TYPE: MESS\nFROM: a\n\n hi
            // ", Text is "hi"; a message with no blank line is dropped.
            String Type = Utility.HeaderString("TYPE:", Message).Trim();
            String From = Utility.HeaderString("FROM:", Message).Trim();
            String Text;
            int i = Message.IndexOf("\n\n");
            if (i != -1)
            {
                i += 2;
                Text = Message.Substring(i);
                Text = Text.Trim();
                if (Type == "MESS")
                {
                    AddText(From, Text, Color.Red);
                }
                if (Type == "ALERT")
                {
                    Alert("FENVEREN", Text, Color.Red);
                }
                // For this user name, every accepted body is sent back to the same addresses and
                // session, prefixed with ">".
                if (SelmeRen.UserName == "echo@test0.mail.example")
                {
                    SelmeRen.SendMessage(Addresses, SessionId, ">" + Text);
                }
            }
        }
        private void btnSend_Click(object sender, EventArgs e)
        {
            string s = szOut.Text;
            // The box is cleared before the check, so whitespace-only input is discarded and
            // nothing is sent.
            szOut.Text = "";
            s = s.Trim();
            if (s.Length > 0)
            {
                AddText("You", s, Color.CadetBlue);
                SelmeRen.SendMessage(Addresses, SessionId, s);
            }
            szOut.Focus();
        }

        private void OnClose(object sender, FormClosingEventArgs e)
        {
            SelmeRen.CloseChat(SessionId);
            Dispose();
        }

        private void LinkClicked(object sender, LinkClickedEventArgs e)
        {
        }

        public void NotifyChange(Notification Notification)
        {
            // Status values other than 0, 1 and 2 produce no line.
            switch(Notification.Status)
            {
                case 1:
                    AddNotification(Notification.Url,"is back",Color.Red);
                    break;
                case 2:
                    AddNotification(Notification.Url, "is marked as busy", Color.Red);
                    break;
                case 0:
                    AddNotification(Notification.Url, "has gone offline", Color.Red);
                    break;
            }
        }
    }
}
