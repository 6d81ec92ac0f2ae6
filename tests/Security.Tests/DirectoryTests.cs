/*
 * Exercises the folder and file commands of a logged-in session against a temporary root folder.
 * Each test checks the reply codes and also the real files under that root, reached through
 * TestServer.PathOf. Every test builds its own TestServer and a client that has already logged in.
 * The nested using blocks dispose the client before the server, and the server then deletes the
 * root. Tests create or inspect files directly on disk to tell whether a command really acted on
 * the file system.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The directory commands act on the real files under the user's root folder.
	/// </summary>
	public class DirectoryTests
	{
		[Fact]
		public void MakeChangeAndPrintDirectories()
		{
			// PWD starts at "/" because the session's root maps onto server.Root. A failed CWD
			// must leave the current folder where it was, which the last PWD checks.
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				Assert.Equal("257 \"/\" is current directory.", client.Send("PWD"));
				Assert.StartsWith("257", client.Send("MKD a"));
				Assert.True(Directory.Exists(server.PathOf("a")));
				Assert.StartsWith("250", client.Send("CWD a"));
				Assert.StartsWith("257 \"/a\"", client.Send("PWD"));
				Assert.StartsWith("250", client.Send("CDUP"));
				Assert.StartsWith("257 \"/\"", client.Send("XPWD"));
				Assert.StartsWith("550", client.Send("CWD missing"));
				Assert.StartsWith("257 \"/\"", client.Send("PWD"));
			}
		}

		[Fact]
		public void PathsCannotLeaveTheRoot()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				// The file sits beside the root folder and is named after it, so it really exists
				// one level above the root. SIZE must still answer 550 because the path is
				// resolved inside the root.
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(server.Root), "outside-" + Path.GetFileName(server.Root)), "x");
				// At the root, ".." stays at "/" instead of leaving it.
				client.Send("CWD ..");
				Assert.StartsWith("257 \"/\"", client.Send("PWD"));
				Assert.StartsWith("550", client.Send("SIZE ../outside-" + Path.GetFileName(server.Root)));
				// Extra ".." parts are clamped at the root, so the new folder lands directly under
				// server.Root.
				Assert.StartsWith("257", client.Send("MKD ../../escape"));
				Assert.True(Directory.Exists(server.PathOf("escape")));
				File.Delete(Path.Combine(Path.GetDirectoryName(server.Root), "outside-" + Path.GetFileName(server.Root)));
			}
		}

		[Fact]
		public void RemoveDirectoryRules()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				Directory.CreateDirectory(server.PathOf("full"));
				File.WriteAllText(server.PathOf("full/file.txt"), "content");
				Directory.CreateDirectory(server.PathOf("empty"));
				// Both refusals must leave the folders in place. Removing the already removed
				// folder afterwards fails with 550.
				Assert.Equal("550 Directory is not empty.", client.Send("RMD full"));
				Assert.Equal("550 Cannot remove root directory.", client.Send("RMD /"));
				Assert.StartsWith("250", client.Send("RMD empty"));
				Assert.False(Directory.Exists(server.PathOf("empty")));
				Assert.StartsWith("550", client.Send("RMD empty"));
			}
		}

		[Fact]
		public void RenameAndDeleteFiles()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				File.WriteAllText(server.PathOf("x"), "one");
				File.WriteAllText(server.PathOf("taken"), "two");
				// RNTO needs a preceding RNFR. A refused RNTO onto an existing name also uses up
				// the pending rename, which is why RNFR is sent again before the real rename.
				Assert.StartsWith("503", client.Send("RNTO y"));
				Assert.StartsWith("350", client.Send("RNFR x"));
				Assert.StartsWith("553", client.Send("RNTO taken"));
				Assert.StartsWith("350", client.Send("RNFR x"));
				Assert.StartsWith("250", client.Send("RNTO y"));
				Assert.False(File.Exists(server.PathOf("x")));
				Assert.Equal("one", File.ReadAllText(server.PathOf("y")));
				Assert.StartsWith("550", client.Send("RNFR missing"));
				Assert.StartsWith("250", client.Send("DELE y"));
				Assert.False(File.Exists(server.PathOf("y")));
				Assert.StartsWith("550", client.Send("DELE y"));
			}
		}

		[Fact]
		public void PendingRenameIsDroppedByAnotherCommand()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				File.WriteAllText(server.PathOf("x"), "one");
				Assert.StartsWith("350", client.Send("RNFR x"));
				// Any command other than RNTO after RNFR is answered 503 and drops the pending
				// rename. The following RNTO then has nothing to complete, and the file keeps its
				// name.
				Assert.StartsWith("503", client.Send("NOOP"));
				Assert.StartsWith("503", client.Send("RNTO y"));
				Assert.True(File.Exists(server.PathOf("x")));
			}
		}

		[Fact]
		public void SizeTimeAndFacts()
		{
			using (TestServer server = new TestServer())
			using (FtpTestClient client = server.LoggedIn())
			{
				File.WriteAllBytes(server.PathOf("data.bin"), new byte[1234]);
				// The time is set in UTC so that MDTM's yyyyMMddHHmmss reply can be compared
				// exactly.
				DateTime modified = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
				File.SetLastWriteTimeUtc(server.PathOf("data.bin"), modified);
				Assert.Equal("213 1234", client.Send("SIZE data.bin"));
				Assert.StartsWith("550", client.Send("SIZE missing.bin"));
				Assert.Equal("213 20200506070809", client.Send("MDTM data.bin"));
				// MFMT takes the new time first and the path second. A month of 13 is rejected
				// with 501, and the later Modify fact shows the stored time did not change.
				Assert.StartsWith("213", client.Send("MFMT 20210102030405 data.bin"));
				Assert.Equal(new DateTime(2021, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(server.PathOf("data.bin")));
				Assert.StartsWith("501", client.Send("MFMT 20211302030405 data.bin"));
				// MLST answers with a multi-line reply, which ReadReply joins with \n, so the
				// facts line sits between the 250- opening line and the closing "250 End.".
				string mlst = client.Send("MLST data.bin");
				Assert.StartsWith("250-", mlst);
				Assert.Contains("Type=file;", mlst);
				Assert.Contains("Size=1234;", mlst);
				Assert.Contains("Modify=20210102030405", mlst);
				Assert.EndsWith("250 End.", mlst);
				Assert.StartsWith("550", client.Send("MLST missing.bin"));
			}
		}
	}
}
