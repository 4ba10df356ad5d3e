/*
 * Tests drive the SelmeRen chat client through its own controls: the main form with port, user and
 * password fields, and the chat windows it opens. The windows are found among the open forms by
 * session id, addresses or caption. A second account reaches it through a Connector, sending
 * messages, changing its status or logging out, and the tests pump events until the chat text
 * shows the result. Dispose closes every open form before the server stops.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenveRen.Utilities;
using SelmeRen;
using Xunit;

namespace FenveRen.Tests
{
	public class SelmeRenTests : ServerTest
	{
		readonly SelmeRen.SelmeRen main = new SelmeRen.SelmeRen();

		public override void Dispose()
		{
			foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
				f.Close();
			base.Dispose();
		}

		void LogIn(string user, string password)
		{
			main.Show();
			Find<NumericUpDown>(main, "numPort").Value = port;
			Find<TextBox>(main, "txtUser").Text = user;
			Find<TextBox>(main, "txtPassword").Text = password;
			// The server address field keeps whatever the form holds; only port, user and password
			// are set.
			Find<Button>(main, "btnConnect").PerformClick();
		}

		static ChatWindow Chat(Func<ChatWindow, bool> which)
		{
			return Application.OpenForms.OfType<ChatWindow>().FirstOrDefault(which);
		}

		static string Text(ChatWindow chat)
		{
			return Find<RichTextBox>(chat, "szIn").Text;
		}

		ChatWindow StartChat(string addresses)
		{
			Find<TextBox>(main, "txtAddresses").Text = addresses;
			Find<Button>(main, "btnChat").PerformClick();
			// The window is matched on Addresses, which holds the typed list with its spaces
			// removed.
			return Chat(c => c.Addresses == addresses.Replace(" ", ""));
		}

		[Fact]
		public void AWrongPasswordShowsTheReason()
		{
			LogIn(User, "wrong");
			Assert.Equal("Wrong password for " + User, Find<Label>(main, "lblStatus").Text);
		}

		[Fact]
		public void MessagesReachTheWindowOfTheirSession()
		{
			LogIn(User, "secret");
			Connector friend = Login(Friend, null);
			string response = "";
			friend.Submit("send " + User + " s1", "hello", ref response);
			friend.Submit("send " + User + ",echo@test0.mail.example s2", "to both", ref response);
			// Each session id gets its own window. The second session, with two addressees, lists
			// the sender and the other addressee and holds none of the first session's text.
			Pump(() => Chat(c => c.SessionId == "s2") != null && Text(Chat(c => c.SessionId == "s1")).Contains("hello"));
			Assert.Contains(Friend + " said:", Text(Chat(c => c.SessionId == "s1")));
			Assert.Equal(Friend + ",echo@test0.mail.example", Chat(c => c.SessionId == "s2").Addresses);
			Assert.DoesNotContain("hello", Text(Chat(c => c.SessionId == "s2")));

			// Once its window is closed, a later message to the same session opens a new one.
			Chat(c => c.SessionId == "s1").Close();
			friend.Submit("send " + User + " s1", "again", ref response);
			Pump(() => Chat(c => c.SessionId == "s1") != null && Text(Chat(c => c.SessionId == "s1")).Contains("again"));
		}

		[Fact]
		public void APresenceChangeReachesTheWindowsThatTalkToThatAddress()
		{
			LogIn(User, "secret");
			ChatWindow withFriend = StartChat("other@test1.mail.example, " + Friend);
			ChatWindow withEcho = StartChat("echo@test0.mail.example");
			Connector friend = Login(Friend, null);
			string response = "";
			friend.Request("status 2", ref response);
			Pump(() => Text(withFriend).Contains(Friend + " is marked as busy"));
			// Closing the other account's connection shows as going offline, and only in the
			// window whose addresses include that account.
			friend.Close();
			Pump(() => Text(withFriend).Contains(Friend + " has gone offline"));
			Assert.DoesNotContain(Friend, Text(withEcho));
		}

		[Fact]
		public void AnAlertOpensAnAlertOnlyWindow()
		{
			LogIn(User, "secret");
			server.Alert(User, "Server restarts soon");
			Pump(() => Chat(c => c.Text == "Alert !") != null);
			Assert.Contains("Alert!  Server restarts soon", Text(Chat(c => c.Text == "Alert !")));
		}

		[Fact]
		public void TheEchoAccountAnswers()
		{
			LogIn("echo@test0.mail.example", "echo");
			Connector friend = Login(Friend, null);
			string response = "";
			friend.Submit("send echo@test0.mail.example s3", "ping", ref response);
			Notification n = WaitForMessage(friend);
			Assert.True(friend.Request("get " + n.Url, ref response));
			// The reply holds the sent text with '>' in front of it.
			Assert.EndsWith("\n\n>ping", response);
		}

		static Notification WaitForMessage(Connector c)
		{
			Notification n = null;
			// Each round drains every pending notification and keeps the last new-item one it
			// finds.
			Pump(() => { c.Timer(); Notification got = new Notification(); while (c.GetNotification(ref got)) if (got.Type == Notification.CALLBACKTYPE.kMapiServerItemNew) n = got; return n != null; });
			return n;
		}

		[Fact]
		public void WhitespaceOnlyTextIsNotSent()
		{
			LogIn(User, "secret");
			Connector friend = Login(Friend, null);
			ChatWindow chat = StartChat(Friend);
			Find<RichTextBox>(chat, "szOut").Text = "  \n ";
			Find<Button>(chat, "btnSend").PerformClick();
			Find<RichTextBox>(chat, "szOut").Text = "real";
			Find<Button>(chat, "btnSend").PerformClick();
			string response = "";
			friend.Request("get " + WaitForMessage(friend).Url, ref response);
			Assert.EndsWith("\n\nreal", response);
			// The whitespace-only text must produce no message: after a pause and a timer round,
			// no notification is left pending.
			Thread.Sleep(200);
			friend.Timer();
			Notification more = new Notification();
			Assert.False(friend.GetNotification(ref more));
		}
	}
}
