/*
 * Base class for the tests. Each test instance starts a server on a port the system picks, with
 * accounts read from accounts.txt beside the test assembly, and stops it on Dispose. Helpers log a
 * Connector in, wait for a notification of a given type, find controls by name, and pump the forms
 * message loop until a condition holds. Test parallelization is disabled for the whole assembly.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FenveRen.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenveRen.Tests
{
	/// <summary>
	/// Each test gets its own server stand-in on a free loopback port.
	/// </summary>
	public abstract class ServerTest : IDisposable
	{
		public const string User = "user@test0.mail.example", Friend = "friend@test0.mail.example";
		protected readonly Server.Server server = new Server.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
		protected readonly int port;

		protected ServerTest()
		{
			// Port 0 lets the server pick a free port, which Start returns.
			port = server.Start(0);
		}

		public virtual void Dispose()
		{
			server.Stop();
		}

		protected Connector Login(string user, string device)
		{
			Connector c = new Connector();
			Assert.True(c.Connect("127.0.0.1", port));
			// Every login sends the password "secret", and a device name is registered only when
			// one is given.
			Assert.True(c.Login(user, "secret"), c.LastError());
			if (device != null)
				Assert.True(c.Device(device));
			return c;
		}

		protected static Notification WaitFor(Connector c, Notification.CALLBACKTYPE type)
		{
			// Polls up to 100 times, 50 ms apart, for about five seconds. Notifications of other
			// types are drained and dropped.
			for (int i = 0; i < 100; i++)
			{
				c.Timer();
				Notification n = new Notification();
				while (c.GetNotification(ref n))
					if (n.Type == type)
						return n;
				Thread.Sleep(50);
			}
			throw new Exception("no " + type);
		}

		protected static T Find<T>(Control parent, string name) where T : Control
		{
			// Searches all nested controls and throws when no control has that name.
			return (T)parent.Controls.Find(name, true)[0];
		}

		protected static void Pump(Func<bool> done, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
		{
			// Runs up to 500 rounds of 20 ms, about ten seconds, processing form events each
			// round; the caller's line number goes into the failure message.
			for (int i = 0; i < 500 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Assert.True(done(), "waited in vain at line " + line);
		}
	}
}
