/*
 * Drives server sessions through the greeting, USER and PASS, an optional second factor asked with
 * ACCT, and the commands that work without a folder or data connection. Several tests open more
 * than one client against the same TestServer, so a change such as a new password or a code check
 * is seen by later sessions. Other tests cover how the server splits, limits and rejects command
 * lines, how it keeps the password out of its log, and how it ends a session on QUIT or after idle
 * time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The greeting, login, and the commands that need no folder or data connection.
	/// </summary>
	public class LoginTests
	{
		[Fact]
		public void GreetingAndPasswordLogin()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.Connect())
			{
				Assert.StartsWith("220 ", client.Greeting);
				// Before login every folder command gets 530, and a wrong password leaves the
				// session logged out.
				Assert.StartsWith("530", client.Send("PWD"));
				Assert.StartsWith("331", client.Send("USER " + TestServer.UserName));
				Assert.StartsWith("530", client.Send("PASS wrong"));
				Assert.StartsWith("530", client.Send("PWD"));
				Assert.StartsWith("230", client.Login(TestServer.UserName, TestServer.Password));
				Assert.StartsWith("257", client.Send("PWD"));
			}
		}

		[Fact]
		public void PassWithoutUserIsRefused()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.Connect())
			{
				Assert.StartsWith("503", client.Send("PASS " + TestServer.Password));
			}
		}

		[Fact]
		public void SecondFactorIsAskedWithAcct()
		{
			// The code check returns true only for the code 123456. Because configure runs before
			// the server starts, the hook is in place for every session.
			using (TestServer server = new TestServer(configure: s => s.User.CodeCheck = code => Task.FromResult<bool?>(code == "123456")))
			{
				using (FtpTestClient client = server.Connect())
				{
					Assert.StartsWith("331", client.Send("USER " + TestServer.UserName));
					// The right password then gets 332, asking for the code, and login completes
					// only with the ACCT that carries it.
					Assert.StartsWith("332", client.Send("PASS " + TestServer.Password));
					Assert.StartsWith("230", client.Send("ACCT 123456"));
				}
				using (FtpTestClient client = server.Connect())
				{
					Assert.StartsWith("332", client.Login(TestServer.UserName, TestServer.Password));
					Assert.StartsWith("530", client.Send("ACCT 000000"));
				}
				using (FtpTestClient client = server.Connect())
				{
					// Another command in place of ACCT drops the pending login.
					Assert.StartsWith("332", client.Login(TestServer.UserName, TestServer.Password));
					// The reply names the missing ACCT, and the second PWD shows the session is
					// now simply logged out.
					Assert.Equal("530 Not logged in. 'ACCT' command expected.", client.Send("PWD"));
					Assert.StartsWith("530", client.Send("PWD"));
				}
			}
		}

		[Fact]
		public void InformationCommandsAnswer()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				Assert.StartsWith("215 ", client.Send("SYST"));
				string feat = client.Send("FEAT");
				// FEAT and HELP answer with multi-line replies joined by ReadReply, so Contains
				// and EndsWith check the whole text.
				Assert.StartsWith("211-", feat);
				Assert.Contains(" AUTH TLS;SSL;", feat);
				Assert.EndsWith("211 End.", feat);
				string help = client.Send("HELP");
				Assert.StartsWith("214-", help);
				Assert.Contains(" RETR - Download file.", help);
				// HELP with an argument gives a one-line answer, and the lower-case name comes
				// back upper-cased.
				Assert.Equal("214 'NOOP' - No operation.", client.Send("HELP noop"));
				Assert.Equal("502 Command 'XYZW' not implemented.", client.Send("HELP XYZW"));
				Assert.Equal("200 NOOP OK.", client.Send("NOOP"));
				Assert.StartsWith("200", client.Send("OPTS UTF8 ON"));
				Assert.StartsWith("200", client.Send("CLNT test client 1.0"));
				Assert.StartsWith("200", client.Send("CSID Name=test; Version=1.0;"));
				string siteHelp = client.Send("SITE HELP");
				Assert.StartsWith("214-", siteHelp);
				Assert.Contains("PSWD", siteHelp);
				string stat = client.Send("STAT");
				Assert.StartsWith("211-", stat);
			}
		}

		[Fact]
		public void SitePswdChangesThePassword()
		{
			using (TestServer server = new TestServer())
			{
				using (FtpTestClient client = server.LoggedIn())
				{
					// SITE PSWD takes the old and the new password. A wrong old one is refused,
					// and a successful change lasts for later sessions on the same server.
					Assert.StartsWith("5", client.Send("SITE PSWD wrong other"));
					Assert.StartsWith("2", client.Send("SITE PSWD " + TestServer.Password + " changed"));
				}
				using (FtpTestClient client = server.Connect())
				{
					Assert.StartsWith("530", client.Login(TestServer.UserName, TestServer.Password));
				}
				using (FtpTestClient client = server.Connect())
				{
					Assert.StartsWith("230", client.Login(TestServer.UserName, "changed"));
				}
			}
		}

		[Fact]
		public void UnknownAndTooLongCommands()
		{
			using (TestServer server = new TestServer())
			{
				using (FtpTestClient client = server.LoggedIn())
				{
					Assert.Equal("500 Command 'FOOBAR' not understood.", client.Send("FOOBAR"));
				}
				using (FtpTestClient client = server.Connect())
				{
					// A 3000-character argument goes over the line limit, and the server rejects
					// it even before login.
					Assert.Equal("500 Command too long.", client.Send("NOOP " + new string('x', 3000)));
				}
			}
		}

		[Fact]
		public void LinesEndOnlyAtCrLf()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				// The lone \n does not end a command, so "NO\nOP" arrives as one unknown command.
				// The three replies come back in the order the lines were sent.
				client.SendRaw("NO\nOP\r\nNOOP\r\nSYST\r\n");
				Assert.StartsWith("500", client.ReadReply());
				Assert.Equal("200 NOOP OK.", client.ReadReply());
				Assert.StartsWith("215", client.ReadReply());
			}
		}

		[Fact]
		public void PasswordIsMaskedInTheLog()
		{
			// Every message the server logs at Verbose level is collected, and the log is checked
			// only after the server has stopped.
			LogCollector log = new LogCollector();
			using (TestServer server = new TestServer(configure: s => s.Server.LogWriter = log))
			using (FtpTestClient client = server.LoggedIn())
			{
				Assert.Equal("200 NOOP OK.", client.Send("NOOP"));
			}
			// The PASS line is logged, but the password itself must not appear.
			Assert.Contains("USER " + TestServer.UserName, log.Text);
			Assert.Contains("PASS", log.Text);
			Assert.DoesNotContain(TestServer.Password, log.Text);
		}

		/// <summary>
		/// Log sink that keeps only the message text. Writes can come from server threads while the
		/// test reads Text, so both sides lock the same builder.
		/// </summary>
		private sealed class LogCollector : Rebex.ILogWriter
		{
			private readonly System.Text.StringBuilder text = new System.Text.StringBuilder();

			public Rebex.LogLevel Level { get; set; } = Rebex.LogLevel.Verbose;

			public string Text
			{
				get
				{
					lock (this.text)
					{
						return this.text.ToString();
					}
				}
			}

			public void Write(Rebex.LogLevel level, Type objectType, int objectId, string area, string message)
			{
				lock (this.text)
				{
					this.text.AppendLine(message);
				}
			}

			/// <summary>
			/// The overload with a data buffer records only its message, not the bytes.
			/// </summary>
			public void Write(Rebex.LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
			{
				this.Write(level, objectType, objectId, area, message);
			}
		}

		[Fact]
		public void QuitClosesTheSession()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				Assert.StartsWith("221", client.Send("QUIT"));
				// After 221 the server closes the control connection, which ReadLine reports as
				// null.
				Assert.Null(client.ReadReply());
			}
		}

		[Fact]
		public void IdleSessionIsClosed()
		{
			// The idle limit is set to 1, and the 2.5-second sleep outlasts it. The server sends
			// one reply and then closes, so the next read returns null.
			using (TestServer server = new TestServer(configure: s => s.Server.Settings.MaxIdleDuration = 1))
			using (FtpTestClient client = server.LoggedIn())
			{
				Thread.Sleep(2500);
				string reply = client.ReadReply();
				Assert.NotNull(reply);
				Assert.Null(client.ReadReply());
			}
		}
	}
}
