using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers.Ftp;
using Rebex.Security.Certificates;

/// <summary>
/// Starts the FTP/FTPS server.
/// </summary>
internal static class Program
{
	private const string Usage =
		"Usage: Security <port> <user> <password> <rootFolder> [<certificateFile> [<implicitPort>]]\n" +
		"  port             FTP port (0: any free port); explicit FTPS (AUTH TLS) on it with a certificate\n" +
		"  user, password   the one user's name and password\n" +
		"  rootFolder       existing folder that becomes the user's root directory \"/\"\n" +
		"  certificateFile  PEM (certificate and private key in one file) or PFX without password\n" +
		"  implicitPort     implicit FTPS port, only with a certificate (default 990)";

	/// <summary>
	/// Runs the server until Ctrl+C or the end of standard input.
	/// </summary>
	/// <returns>0 after a normal stop, 1 for wrong arguments, 2 when the server cannot start.</returns>
	public static int Main(string[] args)
	{
		if (args.Length < 4 || args.Length > 6)
		{
			Console.Error.WriteLine(Usage);
			return 1;
		}
		int port;
		if (!TryParsePort(args[0], out port))
		{
			Console.Error.WriteLine("Invalid port: {0}", args[0]);
			Console.Error.WriteLine(Usage);
			return 1;
		}
		string userName = args[1];
		string password = args[2];
		string rootFolder = Path.GetFullPath(args[3]);
		if (!Directory.Exists(rootFolder))
		{
			Console.Error.WriteLine("Root folder does not exist: {0}", rootFolder);
			return 1;
		}
		string certificateFile = (args.Length > 4) ? args[4] : null;
		FtpModule implicitModule = (certificateFile != null) ? new FtpModule(SslMode.Implicit) : null;
		int implicitPort = (implicitModule != null) ? implicitModule.GetDefaultPort() : 0;
		if (args.Length > 5 && !TryParsePort(args[5], out implicitPort))
		{
			Console.Error.WriteLine("Invalid implicit port: {0}", args[5]);
			Console.Error.WriteLine(Usage);
			return 1;
		}

		FileServer server = new FileServer();
		server.LogWriter = new ConsoleLogWriter(LogLevel.Info);
		server.Users.Add(new FileServerUser(userName, password, rootFolder));
		// SslStream tells neither the TLS session id nor the TLS 1.3 ticket, so the session cannot
		// check that a data connection resumes the control connection's TLS session; left on,
		// the check would refuse protected data connections.
		server.Settings.FtpRequireDataSessionResumption = false;

		ServerBinding binding;
		ServerBinding implicitBinding = null;
		if (certificateFile == null)
		{
			binding = server.Bind(port, new FtpModule(SslMode.None));
		}
		else
		{
			try
			{
				server.Certificates.Add(CertificateChain.LoadFile(certificateFile));
			}
			catch (Exception error)
			{
				Console.Error.WriteLine("Cannot load certificate file '{0}': {1}", certificateFile, error.Message);
				return 2;
			}
			binding = server.Bind(port, new FtpModule(SslMode.Explicit));
			implicitBinding = server.Bind(implicitPort, implicitModule);
		}

		try
		{
			server.Start();
		}
		catch (Exception error)
		{
			Console.Error.WriteLine("Cannot start the server: {0}", error.Message);
			return 2;
		}

		if (implicitBinding == null)
		{
			Console.WriteLine("Listening on port {0} (FTP).", binding.Port);
		}
		else
		{
			Console.WriteLine("Listening on port {0} (FTP, explicit TLS) and port {1} (implicit TLS).", binding.Port, implicitBinding.Port);
		}
		Console.WriteLine("Press Ctrl+C or end the standard input to stop.");

		// Not disposed: Ctrl+C or the input thread may still set it while the server stops.
		ManualResetEventSlim stop = new ManualResetEventSlim(false);
		Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
		{
			e.Cancel = true;
			stop.Set();
		};
		Thread inputReader = new Thread(delegate()
		{
			while (Console.In.ReadLine() != null)
			{
			}
			stop.Set();
		});
		inputReader.IsBackground = true;
		inputReader.Start();
		stop.Wait();

		server.Stop();
		return 0;
	}

	private static bool TryParsePort(string text, out int port)
	{
		return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port <= IPEndPoint.MaxPort;
	}
}
