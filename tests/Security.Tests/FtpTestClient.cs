/*
 * Speaks FTP to the test server over a raw TCP connection: each command is written as a
 * CRLF-terminated UTF-8 line, and the matching reply is read back. Multi-line replies are gathered
 * into one string. The control stream can be wrapped in TLS at connect time, or later after AUTH.
 * Data connections are opened in one of two ways: by connecting to the port a PASV or EPSV reply
 * names, or by listening and announcing the port with PORT or EPRT. Download and Upload combine
 * these into one transfer: open the data connection, send the command, move the bytes, then read
 * the closing reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Security.Tests
{
	/// <summary>
	/// A plain FTP client for the tests: sends command lines and reads whole replies, opens
	/// passive and active data connections, and can switch the control or data stream to TLS.
	/// </summary>
	internal sealed class FtpTestClient : IDisposable
	{
		private readonly TcpClient client;
		private Stream stream;
		/// <summary>
		/// Holds the bytes of the line being read, one char per byte, until a CRLF completes it.
		/// </summary>
		private readonly StringBuilder pending = new StringBuilder();

		public FtpTestClient(int port, bool implicitTls = false)
		{
			this.client = new TcpClient();
			this.client.Connect(IPAddress.Loopback, port);
			// A 20-second receive timeout keeps a silent server from hanging a test. The failed
			// read is then reported by ReadLine as end of stream.
			this.client.ReceiveTimeout = 20000;
			this.stream = this.client.GetStream();
			if (implicitTls)
			{
				this.stream = Secure(this.stream);
			}
			// The greeting is read once here, inside TLS for implicit FTPS, so later reads start
			// at the first command's reply.
			this.Greeting = this.ReadReply();
		}

		public string Greeting { get; }

		public static Stream Secure(Stream inner)
		{
			// The callback accepts every certificate, so the self-signed one from
			// TestServer.MakeCertificate passes. The host name given is localhost.
			SslStream ssl = new SslStream(inner, false, (sender, certificate, chain, errors) => true);
			ssl.AuthenticateAsClient("localhost");
			ssl.ReadTimeout = 20000;
			return ssl;
		}

		public void SecureControl()
		{
			// Call only after the server has answered AUTH with 234 and before any other command,
			// since the handshake runs on the same connection.
			this.stream = Secure(this.stream);
		}

		public void SendRaw(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			this.stream.Write(data, 0, data.Length);
			this.stream.Flush();
		}

		public string Send(string line)
		{
			this.SendRaw(line + "\r\n");
			return this.ReadReply();
		}

		/// <summary>
		/// Reads one reply; a multi-line reply is returned whole, lines joined with "\n".
		/// </summary>
		public string ReadReply()
		{
			string first = this.ReadLine();
			if (first == null)
			{
				return null;
			}
			// A reply is multi-line only when its fourth character is '-'. For "211-Features" the
			// end marker becomes "211 ", and lines are added until one starts with it. A closed
			// connection ends the loop early, returning what was read.
			if (first.Length < 4 || first[3] != '-')
			{
				return first;
			}
			StringBuilder all = new StringBuilder(first);
			string end = first.Substring(0, 3) + " ";
			string line;
			do
			{
				line = this.ReadLine();
				if (line == null)
				{
					break;
				}
				all.Append('\n').Append(line);
			}
			while (!line.StartsWith(end, StringComparison.Ordinal));
			return all.ToString();
		}

		private string ReadLine()
		{
			// Reads one byte at a time, so nothing past the CRLF is taken from the stream. A lone
			// \n does not end a line.
			byte[] one = new byte[1];
			while (true)
			{
				string text = this.pending.ToString();
				int index = text.IndexOf("\r\n", StringComparison.Ordinal);
				if (index >= 0)
				{
					this.pending.Remove(0, index + 2);
					return text.Substring(0, index);
				}
				int read;
				try
				{
					read = this.stream.Read(one, 0, 1);
				}
				catch (IOException)
				{
					// A timeout or reset surfaces as IOException and is treated like a closed
					// connection, so callers see null.
					read = 0;
				}
				if (read == 0)
				{
					return null;
				}
				this.pending.Append((char)one[0]);
			}
		}

		/// <summary>
		/// Sends PASV (or EPSV) and connects to the port the reply names.
		/// </summary>
		public TcpClient Passive(bool extended = false)
		{
			string reply = this.Send(extended ? "EPSV" : "PASV");
			int port;
			if (extended)
			{
				// An EPSV reply names only the port, as in (|||50000|).
				Match m = Regex.Match(reply, @"\(\|\|\|(\d+)\|\)");
				if (!reply.StartsWith("229") || !m.Success)
				{
					throw new InvalidOperationException(reply);
				}
				port = int.Parse(m.Groups[1].Value);
			}
			else
			{
				// PASV gives four address numbers and two port numbers: (127,0,0,1,195,80) yields
				// port 195 * 256 + 80 = 50000. The address is not used, since the client always
				// connects to loopback.
				Match m = Regex.Match(reply, @"\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)");
				if (!reply.StartsWith("227") || !m.Success)
				{
					throw new InvalidOperationException(reply);
				}
				port = int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value);
			}
			TcpClient data = new TcpClient();
			data.Connect(IPAddress.Loopback, port);
			return data;
		}

		/// <summary>
		/// Opens a local listener and sends PORT (or EPRT) for it.
		/// </summary>
		public TcpListener Active(bool extended, out string reply)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			reply = extended
				? this.Send("EPRT |1|127.0.0.1|" + port + "|")
				: this.Send("PORT 127,0,0,1," + (port / 256) + "," + (port % 256));
			return listener;
		}

		/// <summary>
		/// Runs a data command over a passive connection and returns its bytes and both replies.
		/// </summary>
		public byte[] Download(string command, out string preliminary, out string final, bool extended = false, bool secure = false, long restart = 0)
		{
			// The data connection is opened before REST and the command, so it already exists when
			// the server answers 1xx.
			using (TcpClient data = this.Passive(extended))
			{
				if (restart > 0 && !this.Send("REST " + restart).StartsWith("350"))
				{
					throw new InvalidOperationException("REST refused.");
				}
				preliminary = this.Send(command);
				// A reply not starting with 1 means no transfer began, so both the data and the
				// final reply are null.
				if (!preliminary.StartsWith("1"))
				{
					final = null;
					return null;
				}
				Stream s = data.GetStream();
				if (secure)
				{
					s = Secure(s);
				}
				MemoryStream result = new MemoryStream();
				// Reads until the server closes the data connection, which marks the end of the
				// file. Only then does the final reply arrive on the control connection.
				s.CopyTo(result);
				s.Dispose();
				final = this.ReadReply();
				return result.ToArray();
			}
		}

		public string Upload(string command, byte[] content, out string preliminary, bool secure = false)
		{
			using (TcpClient data = this.Passive())
			{
				preliminary = this.Send(command);
				if (!preliminary.StartsWith("1"))
				{
					return null;
				}
				Stream s = data.GetStream();
				if (secure)
				{
					s = Secure(s);
				}
				s.Write(content, 0, content.Length);
				// ShutdownAsync sends the TLS close notification before disposal, so the server
				// sees the upload end in order.
				if (s is SslStream ssl)
				{
					ssl.ShutdownAsync().GetAwaiter().GetResult();
				}
				s.Dispose();
				return this.ReadReply();
			}
		}

		public string Login(string user, string password)
		{
			this.Send("USER " + user);
			return this.Send("PASS " + password);
		}

		public void Dispose()
		{
			this.stream.Dispose();
			this.client.Dispose();
		}
	}
}
