using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FenveRen.Utilities;

namespace SelmeRen
{
    /// <summary>
    /// The main window: logs in to the FenveRen server, starts chats and takes in what the server
    /// pushes, handing each message to the ChatWindow of its session. One per process, so the chat
    /// windows reach it through its static members.
    /// </summary>
    public partial class SelmeRen : Form
    {
        public static string UserName = "";
        private static Connector connection = new Connector();
        private static Dictionary<string, ChatWindow> m_Chats = new Dictionary<string, ChatWindow>();

        public SelmeRen()
        {
            InitializeComponent();
        }

        public static void SendMessage(string Addresses, string SessionId, string Text)
        {
            string response = "";
            connection.Submit("send " + Addresses + " " + SessionId, Text, ref response);
        }

        public static void CloseChat(string SessionId)
        {
            m_Chats.Remove(SessionId);
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (connection.Connect(txtServer.Text, (int)numPort.Value) && connection.Login(txtUser.Text, txtPassword.Text))
            {
                UserName = txtUser.Text;
                lblStatus.Text = "Connected as " + UserName;
                txtAddresses.Enabled = btnChat.Enabled = chkBusy.Enabled = true;
                btnConnect.Enabled = false;
                timer1.Enabled = true;
            }
            else
            {
                lblStatus.Text = connection.LastError();
                connection.Close();
            }
        }

        private ChatWindow OpenChat(string Addresses, string SessionId)
        {
            ChatWindow chat = new ChatWindow();
            chat.Addresses = Addresses;
            chat.SessionId = SessionId;
            chat.Show();
            // The window's OnLoad makes a session id when none is given.
            m_Chats[chat.SessionId] = chat;
            return chat;
        }

        private void btnChat_Click(object sender, EventArgs e)
        {
            OpenChat(txtAddresses.Text, "");
        }

        private void chkBusy_CheckedChanged(object sender, EventArgs e)
        {
            string response = "";
            connection.Request("status " + (chkBusy.Checked ? 2 : 1), ref response);
        }

        /// <summary>
        /// A new item is a message for this user: it is fetched and handed to the window of its
        /// session, which is opened when there is none. A connection change is a user's presence.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            connection.Timer();
            if (!connection.IsConnected())
            {
                timer1.Enabled = false;
                lblStatus.Text = connection.LastError();
                btnConnect.Enabled = true;
                return;
            }
            Notification notify = new Notification();
            while (connection.GetNotification(ref notify))
            {
                string response = "";
                if (notify.Type == Notification.CALLBACKTYPE.kMapiServerItemNew && connection.Request("get " + notify.Url, ref response))
                {
                    string message = response.Substring(response.IndexOf("\r\n") + 2);
                    string sessionId = Utility.HeaderString("SESSION:", message).Trim();
                    ChatWindow chat;
                    if (!m_Chats.TryGetValue(sessionId, out chat))
                    {
                        // An alert names nobody, which the window shows as "Alert !".
                        string addresses = (Utility.HeaderString("FROM:", message).Trim() + "," + Utility.HeaderString("TO:", message).Trim()).Trim(',');
                        chat = OpenChat(addresses == "" ? "," : addresses, sessionId);
                    }
                    chat.AcceptMessage(message);
                }
                if (notify.Type == Notification.CALLBACKTYPE.kMapiServerConnectionChange)
                {
                    foreach (ChatWindow chat in new List<ChatWindow>(m_Chats.Values))
                        if (("," + chat.Addresses + ",").Contains("," + notify.Url + ","))
                            chat.NotifyChange(notify);
                }
            }
        }

        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            connection.Close();
        }
    }
}
