/*
 * Moves data between the client and a TestServer over passive and active connections. It checks
 * listings, uploads, downloads, appends and restarts, and how the server ends or refuses data
 * connections. Uploaded bytes are compared with the files on disk, and downloads with bytes
 * written there directly, so both directions are checked against the file system. Some tests use a
 * large file and a raw data connection to catch the server in mid-transfer.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Data connections, listings and transfers.
	/// </summary>
	public class TransferTests
	{
		/// <summary>
		/// The same seed gives the same bytes, so files can be compared byte for byte.
		/// </summary>
		private static byte[] Bytes(int length, int seed)
		{
			byte[] data = new byte[length];
			new Random(seed).NextBytes(data);
			return data;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void PassiveListings(bool extended)
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				File.WriteAllText(server.PathOf("one.txt"), "12345");
				Directory.CreateDirectory(server.PathOf("sub"));
				string preliminary, final;
				string list = Encoding.UTF8.GetString(client.Download("LIST", out preliminary, out final, extended));
				Assert.StartsWith("1", preliminary);
				Assert.StartsWith("226", final);
				Assert.Contains("one.txt", list);
				// Folder lines in LIST start with 'd' and end with the name. The optional \r is
				// needed because (?m) line ends match only \n.
				Assert.Matches(@"(?m)^d.* sub\r?$", list);
				string names = Encoding.UTF8.GetString(client.Download("NLST", out preliminary, out final, extended));
				// NLST names are split on CRLF and sorted ordinally, so the check does not depend
				// on the order the server lists them.
				Assert.Equal(new[] { "one.txt", "sub" }, Sorted(names));
				string mlsd = Encoding.UTF8.GetString(client.Download("MLSD", out preliminary, out final, extended));
				Assert.Contains("Size=5;", mlsd);
				Assert.Contains("Type=dir;", mlsd);
			}
		}

		private static string[] Sorted(string lines)
		{
			string[] result = lines.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			Array.Sort(result, StringComparer.Ordinal);
			return result;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ActiveListing(bool extended)
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				File.WriteAllText(server.PathOf("active.txt"), "x");
				string reply;
				// The listener is open before PORT or EPRT is sent. Its connection is accepted
				// only after NLST's 1xx reply, when the server connects back.
				TcpListener listener = client.Active(extended, out reply);
				try
				{
					Assert.StartsWith("200", reply);
					Assert.StartsWith("1", client.Send("NLST"));
					using (TcpClient data = listener.AcceptTcpClient())
					using (StreamReader reader = new StreamReader(data.GetStream()))
					{
						Assert.Equal("active.txt", reader.ReadToEnd().Trim());
					}
					Assert.StartsWith("226", client.ReadReply());
				}
				finally
				{
					listener.Stop();
				}
			}
		}

		[Fact]
		public void UploadDownloadAppendAndResume()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				byte[] first = Bytes(300000, 1);
				byte[] second = Bytes(1000, 2);
				string preliminary, final;
				Assert.StartsWith("200", client.Send("TYPE I"));
				Assert.StartsWith("226", client.Upload("STOR first.bin", first, out preliminary));
				Assert.StartsWith("226", client.Upload("STOR second.bin", second, out preliminary));
				Assert.Equal(first, File.ReadAllBytes(server.PathOf("first.bin")));
				Assert.Equal(second, File.ReadAllBytes(server.PathOf("second.bin")));
				Assert.Equal(first, client.Download("RETR first.bin", out preliminary, out final));
				Assert.StartsWith("226", final);
				Assert.Equal(second, client.Download("RETR second.bin", out preliminary, out final));
				// APPE adds the 300000 bytes after the existing 1000, giving 301000 bytes: second,
				// then first.
				Assert.StartsWith("226", client.Upload("APPE second.bin", first, out preliminary));
				byte[] appended = new byte[second.Length + first.Length];
				second.CopyTo(appended, 0);
				first.CopyTo(appended, second.Length);
				Assert.Equal(appended, File.ReadAllBytes(server.PathOf("second.bin")));
				// REST 1000 skips exactly the 1000 bytes of second, so the download yields the
				// appended copy of first.
				Assert.Equal(first, client.Download("RETR second.bin", out preliminary, out final, restart: 1000));
				Assert.StartsWith("226", final);
			}
		}

		[Fact]
		public void MissingFileAndNoDataConnection()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				// LIST before any PASV or PORT has no data connection and gets 425.
				Assert.StartsWith("425", client.Send("LIST"));
				string preliminary, final;
				// RETR of a missing file gets 550 instead of 1xx, so Download returns null.
				Assert.Null(client.Download("RETR missing.bin", out preliminary, out final));
				Assert.StartsWith("550", preliminary);
			}
		}

		[Fact]
		public void TransferParameters()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				Assert.StartsWith("200", client.Send("TYPE A"));
				Assert.StartsWith("200", client.Send("TYPE A N"));
				Assert.StartsWith("200", client.Send("TYPE I"));
				// Only type A (optionally with N) and type I, mode S and structure F are accepted
				// here.
				Assert.StartsWith("5", client.Send("TYPE E"));
				Assert.StartsWith("200", client.Send("MODE S"));
				Assert.StartsWith("504", client.Send("MODE B"));
				Assert.StartsWith("200", client.Send("STRU F"));
				Assert.StartsWith("5", client.Send("STRU R"));
			}
		}

		[Fact]
		public void AbortDuringTransfer()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				// 64 MiB of zeros keeps the transfer running while the test reads only 1000 bytes.
				File.WriteAllBytes(server.PathOf("big.bin"), new byte[64 * 1024 * 1024]);
				using (TcpClient data = client.Passive())
				{
					Assert.StartsWith("1", client.Send("RETR big.bin"));
					data.GetStream().Read(new byte[1000], 0, 1000);
					string stat = client.Send("STAT");
					Assert.StartsWith("213-File download progress:", stat);
					Assert.Contains("big.bin", stat);
					// ABOR is sent raw because it gets two replies, 426 for the broken transfer
					// and 226 for the abort, read one by one.
					client.SendRaw("ABOR\r\n");
					Assert.StartsWith("426", client.ReadReply());
					Assert.StartsWith("226", client.ReadReply());
				}
				// The control connection must still work after the abort.
				Assert.Equal("200 NOOP OK.", client.Send("NOOP"));
			}
		}

		[Fact]
		public void StalledTransferTimesOut()
		{
			using (TestServer server = new TestServer(configure: s => s.Server.Settings.SetFtpDataTransferMaxIdleDuration(1)))
			using (FtpTestClient client = server.LoggedIn())
			{
				File.WriteAllBytes(server.PathOf("big.bin"), new byte[64 * 1024 * 1024]);
				using (TcpClient data = client.Passive())
				{
					// The test never reads the data connection, and a 4096-byte receive buffer
					// lets the server's writes stall soon. The idle limit of 1 then ends the
					// transfer with 426.
					data.ReceiveBufferSize = 4096;
					Assert.StartsWith("1", client.Send("RETR big.bin"));
					Assert.StartsWith("426", client.ReadReply());
				}
				Assert.Equal("200 NOOP OK.", client.Send("NOOP"));
			}
		}

		[Fact]
		public void EpsvAllRefusesPasv()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				Assert.StartsWith("200", client.Send("EPSV ALL"));
				// After EPSV ALL, both PASV and PORT get 500, while EPSV still opens a data
				// connection.
				Assert.Equal("500 Command not allowed after 'EPSV ALL'.", client.Send("PASV"));
				Assert.StartsWith("500", client.Send("PORT 127,0,0,1,10,10"));
				client.Passive(true).Dispose();
			}
		}

		[Fact]
		public void PortToAnotherHostIsRefused()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				Assert.StartsWith("425", client.Send("PORT 10,1,2,3,4,5"));
				Assert.StartsWith("501", client.Send("PORT 1,2,3"));
			}
		}
	}
}
