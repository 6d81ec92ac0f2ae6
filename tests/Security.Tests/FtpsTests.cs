/*
 * Checks FTPS on a TestServer built with a certificate. It covers explicit TLS started by AUTH on
 * the plain port, implicit TLS on the second port, and the rule that data connections are
 * protected. A protected transfer needs these steps in order: AUTH TLS, the client's switch of its
 * control stream, login, PBSZ 0 and PROT P. Only then can Upload or Download run with secure set.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Explicit and implicit FTPS over SslStream, with protected data connections.
	/// </summary>
	public class FtpsTests
	{
		[Fact]
		public void ExplicitTlsWithProtectedData()
		{
			using (TestServer server = new TestServer(tls: true))
			using (FtpTestClient client = new FtpTestClient(server.Port))
			{
				// After the 234 reply, the TLS handshake must run before the next command is sent.
				Assert.StartsWith("234", client.Send("AUTH TLS"));
				client.SecureControl();
				Assert.StartsWith("230", client.Login(TestServer.UserName, TestServer.Password));
				Assert.StartsWith("200", client.Send("PBSZ 0"));
				Assert.StartsWith("200", client.Send("PROT P"));
				byte[] content = Encoding.ASCII.GetBytes("protected content");
				string preliminary, final;
				// With secure set, the client starts TLS on the data connection after the 1xx
				// reply, as PROT P requires.
				Assert.StartsWith("226", client.Upload("STOR secret.txt", content, out preliminary, secure: true));
				Assert.Equal(content, File.ReadAllBytes(server.PathOf("secret.txt")));
				string list = Encoding.UTF8.GetString(client.Download("NLST", out preliminary, out final, secure: true));
				Assert.Equal("secret.txt", list.Trim());
				Assert.Equal(content, client.Download("RETR secret.txt", out preliminary, out final, secure: true));
				Assert.StartsWith("226", final);
			}
		}

		[Fact]
		public void ProtectionRequiredByDefault()
		{
			using (TestServer server = new TestServer(tls: true))
			{
				using (FtpTestClient client = new FtpTestClient(server.Port))
				{
					// Before AUTH the server refuses USER and PBSZ with 503, so a plain login is
					// not possible.
					Assert.StartsWith("503", client.Send("USER " + TestServer.UserName));
					Assert.StartsWith("503", client.Send("PBSZ 0"));
				}
				using (FtpTestClient client = new FtpTestClient(server.Port))
				{
					Assert.StartsWith("234", client.Send("AUTH TLS"));
					client.SecureControl();
					Assert.StartsWith("230", client.Login(TestServer.UserName, TestServer.Password));
					Assert.StartsWith("200", client.Send("PBSZ 0"));
					// Only a buffer size of 0 is accepted, and clear data is refused with 534.
					// PASV answers 521 because PROT P has not been set, and an unknown level gets
					// 504.
					Assert.StartsWith("501", client.Send("PBSZ 10"));
					Assert.Equal("534 'PROT C' not allowed.", client.Send("PROT C"));
					Assert.StartsWith("521", client.Send("PASV"));
					Assert.StartsWith("504", client.Send("PROT X"));
				}
			}
		}

		[Fact]
		public void ImplicitTlsGreetsInsideTls()
		{
			using (TestServer server = new TestServer(tls: true))
			using (FtpTestClient client = new FtpTestClient(server.ImplicitPort, implicitTls: true))
			{
				// The constructor read the greeting inside TLS, and no AUTH is sent on the
				// implicit port.
				Assert.StartsWith("220 ", client.Greeting);
				Assert.StartsWith("230", client.Login(TestServer.UserName, TestServer.Password));
				Assert.StartsWith("200", client.Send("PBSZ 0"));
				Assert.StartsWith("200", client.Send("PROT P"));
				File.WriteAllText(server.PathOf("implicit.txt"), "over implicit TLS");
				string preliminary, final;
				Assert.Equal("over implicit TLS", Encoding.UTF8.GetString(client.Download("RETR implicit.txt", out preliminary, out final, secure: true)));
				Assert.StartsWith("226", final);
			}
		}

		[Fact]
		public void PlainServerAnswersAuth()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.Connect())
			{
				// Without a certificate AUTH is disabled, and PBSZ is also answered 502 after
				// login.
				Assert.Equal("502 'AUTH' command disabled.", client.Send("AUTH TLS"));
				Assert.StartsWith("230", client.Login(TestServer.UserName, TestServer.Password));
				Assert.StartsWith("502", client.Send("PBSZ 0"));
			}
		}
	}
}
