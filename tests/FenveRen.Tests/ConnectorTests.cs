/*
 * Tests drive a Connector against the per-test server from ServerTest. They cover login, putting,
 * listing, getting and deleting items under folder urls, pushing change notifications to a second
 * client, and delivering chat messages. Two tests check helpers on their own: XmlOutBuf building
 * an element whose fields parse back, and Utility.HeaderString reading a header value. Each test
 * logs in fresh clients, so no session state passes from one test to the next.
 */
using System;
using FenveRen.Utilities;
using Xunit;

namespace FenveRen.Tests
{
	public class ConnectorTests : ServerTest
	{
		[Fact]
		public void WrongPasswordIsRefusedWithItsReasonThatASuccessClears()
		{
			Connector c = new Connector();
			Assert.True(c.Connect("127.0.0.1", port));
			// A failed login keeps the server's reason in LastError, and the next successful login
			// must reset it to an empty string.
			Assert.False(c.Login(User, "wrong"));
			Assert.Equal("Wrong password for " + User, c.LastError());
			Assert.True(c.Login(User, "secret"));
			Assert.Equal("", c.LastError());
		}

		[Fact]
		public void PutListGetRoundTripAndRights()
		{
			Connector c = Login(User, "pc");
			XmlOutBuf x = new XmlOutBuf();
			x.OpenKey("note");
			x.AppendField("subject", "Shopping");
			x.AppendField("body", "milk & <bread>");
			x.AppendField("lurl", "E1");
			x.CloseKey();
			string response = "";
			// The put names the folder url with a trailing wildcard. The response carries the new
			// item's url, which the next line cuts out as the text after the first <url> tag, up
			// to the next '<'.
			Assert.True(c.Submit("put user.test0.mail.example.notebook/*", x.Data(), ref response));
			string url = response.Substring(response.IndexOf("<url>") + 5).Split('<')[0];

			Assert.True(c.Request("list user.test0.mail.example.notebook", ref response));
			// The listing pairs each item url with the lurl field given at put time.
			Assert.Contains("<url>" + url + "</url><lurl>E1</lurl>", response);
			Assert.True(c.Request("get " + url, ref response));
			Assert.Contains("<subject>Shopping</subject>", response);
			// The body comes back Base64 encoded from its UTF-8 bytes, while the subject comes
			// back as plain text.
			Assert.Contains("<body>" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("milk & <bread>")) + "</body>", response);

			Connector friend = Login(Friend, "pc2");
			// The second account may read the note but neither delete it nor put into that folder;
			// only the owner's delete succeeds, and a get fails afterwards.
			Assert.True(friend.Request("get " + url, ref response));
			Assert.False(friend.Delete(url));
			Assert.False(friend.Submit("put user.test0.mail.example.notebook/*", x.Data(), ref response));
			Assert.True(c.Delete(url));
			Assert.False(c.Request("get " + url, ref response));
		}

		[Fact]
		public void AChangeIsPushedToAnotherClient()
		{
			Connector c = Login(User, "pc");
			Connector other = Login(User, "laptop");
			string response = "";
			Assert.True(c.Submit("put user.test0.mail.example.tasklist/*", "<task><subject>t</subject></task>", ref response));
			// The laptop client is told first of the new item, whose url lies inside the folder,
			// and then of a change to the folder itself.
			Notification n = WaitFor(other, Notification.CALLBACKTYPE.kMapiServerItemNew);
			Assert.StartsWith("user.test0.mail.example.tasklist/", n.Url);
			Assert.Equal("user.test0.mail.example.tasklist", WaitFor(other, Notification.CALLBACKTYPE.kMapiServerFolderChange).Url);
		}

		[Fact]
		public void AChatMessageReachesItsAddressee()
		{
			Connector c = Login(User, null);
			Connector friend = Login(Friend, null);
			string response = "";
			// The send command takes a comma-separated addressee list and a session name, and the
			// text goes as the body.
			Assert.True(c.Submit("send " + Friend + ",echo@test0.mail.example s1", "hello\nthere", ref response));
			Notification n = WaitFor(friend, Notification.CALLBACKTYPE.kMapiServerItemNew);
			Assert.True(friend.Request("get " + n.Url, ref response));
			// The get response has a first line ending in CRLF; after it comes the message, made
			// of headers, a blank line and the body.
			string message = response.Substring(response.IndexOf("\r\n") + 2);
			Assert.Equal("MESS", Utility.HeaderString("TYPE:", message).Trim());
			Assert.Equal(User, Utility.HeaderString("FROM:", message).Trim());
			Assert.Equal("echo@test0.mail.example", Utility.HeaderString("TO:", message).Trim());
			Assert.EndsWith("\n\nhello\nthere", message);
			// Reading the message once removes it, so a second get of the same url fails.
			Assert.False(friend.Request("get " + n.Url, ref response));
		}

		[Fact]
		public void XmlOutBufWritesValuesThatReadBack()
		{
			DateTime when = new DateTime(2026, 3, 4, 5, 6, 7);
			XmlOutBuf x = new XmlOutBuf();
			x.OpenKey("task");
			x.AppendField("a", "x<&>\"y");
			// Booleans are written as 1 and 0, and the date must parse back to the same value.
			x.AppendField("b", true);
			x.AppendField("c", false);
			x.AppendField("d", when);
			x.AppendField("e", (uint)5);
			x.CloseKey();
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.LoadXml(x.Data());
			Assert.Equal("x<&>\"y", doc.FirstChild["a"].InnerText);
			Assert.Equal(1, int.Parse(doc.FirstChild["b"].InnerText));
			Assert.Equal(0, int.Parse(doc.FirstChild["c"].InnerText));
			Assert.Equal(when, DateTime.Parse(doc.FirstChild["d"].InnerText));
			Assert.Equal("5", doc.FirstChild["e"].InnerText);
		}

		[Fact]
		public void HeaderStringReadsOnlyTheHeaders()
		{
			string message = "TYPE: MESS\nFROM: a@b\n\nFROM: body";
			// The value keeps its leading space, and the FROM: line after the blank line is body
			// and is ignored; a header that is absent yields an empty string.
			Assert.Equal(" a@b", Utility.HeaderString("FROM:", message));
			Assert.Equal("", Utility.HeaderString("SESSION:", message));
		}
	}
}
