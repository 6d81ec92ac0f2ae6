/*
 * Runs Program.Main as a user would: first with no arguments, then on a background task with a
 * port of 0, a user name, a password and a temporary root. Console input comes from an anonymous
 * pipe, and output goes to a synchronized StringWriter. This lets the test read the chosen port
 * from the output and end the run by closing the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The start as the README runs it, on a free port and a root folder made for the try.
	/// </summary>
	public class StartTests
	{
		[Fact]
		public void StartServesUntilInputEnds()
		{
			// Without arguments, Main returns 1.
			Assert.Equal(1, Program.Main(new string[0]));
			string root = Path.Combine(Path.GetTempPath(), "ftp-start-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			StringWriter output = new StringWriter();
			TextWriter originalOut = Console.Out;
			TextReader originalIn = Console.In;
			using (AnonymousPipeServerStream input = new AnonymousPipeServerStream(PipeDirection.Out))
			{
				Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle)));
				Console.SetOut(TextWriter.Synchronized(output));
				try
				{
					Task<int> run = Task.Run(() => Program.Main(new[] { "0", "bob", "pw", root }));
					Match listening = Match.Empty;
					// Polls up to 200 times at 50 ms, about 10 seconds, for the line naming the
					// port that 0 resolved to.
					for (int i = 0; i < 200 && !listening.Success; i++)
					{
						Thread.Sleep(50);
						listening = Regex.Match(output.ToString(), @"Listening on port (\d+) \(FTP\)");
					}
					Assert.True(listening.Success, output.ToString());
					using (FtpTestClient client = new FtpTestClient(int.Parse(listening.Groups[1].Value)))
					{
						Assert.StartsWith("220 ", client.Greeting);
						Assert.StartsWith("230", client.Login("bob", "pw"));
					}
					// Closing the pipe's write end ends console input, after which Main must
					// return 0 within 10 seconds.
					input.Dispose();
					Assert.True(run.Wait(10000));
					Assert.Equal(0, run.Result);
				}
				finally
				{
					// The process-wide console is restored, and the root is removed, even when an
					// assertion fails.
					Console.SetOut(originalOut);
					Console.SetIn(originalIn);
					Directory.Delete(root, true);
				}
			}
		}
	}
}
