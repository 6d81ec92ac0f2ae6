/*
 * Builds a file server for one test: a fresh temporary root folder, one user with a fixed name and
 * password, and FTP on a free port. When TLS is asked for, it adds explicit and implicit FTPS
 * bindings. The configure hook runs after the user is added and before any binding or start, so
 * tests can first change settings, the user or the log writer. Dispose stops the server and
 * removes the root.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers.Ftp;
using Rebex.Security.Certificates;

namespace Security.Tests
{
	/// <summary>
	/// A FileServer set up as Program.Main sets it up: one user on a temporary root folder, FTP on
	/// a free loopback port, and with TLS explicit FTPS there plus implicit FTPS on a second port.
	/// </summary>
	internal sealed class TestServer : IDisposable
	{
		public const string UserName = "alice";
		public const string Password = "secret";

		public TestServer(bool tls = false, Action<TestServer> configure = null)
		{
			this.Root = Path.Combine(Path.GetTempPath(), "ftp-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(this.Root);
			this.Server = new FileServer();
			this.User = new FileServerUser(UserName, Password, this.Root);
			this.Server.Users.Add(this.User);
			this.Server.Settings.FtpRequireDataSessionResumption = false;
			if (configure != null)
			{
				configure(this);
			}
			if (tls)
			{
				// The certificate is handed over as a temporary PFX file, which is deleted once
				// loaded.
				string pfx = Path.Combine(Path.GetTempPath(), "ftp-test-" + Guid.NewGuid().ToString("N") + ".pfx");
				File.WriteAllBytes(pfx, MakeCertificate().Export(X509ContentType.Pfx));
				this.Server.Certificates.Add(CertificateChain.LoadFile(pfx));
				File.Delete(pfx);
				// Port 0 picks free ports, and Port and ImplicitPort read the ports actually
				// bound.
				this.binding = this.Server.Bind(0, new FtpModule(SslMode.Explicit));
				this.implicitBinding = this.Server.Bind(0, new FtpModule(SslMode.Implicit));
			}
			else
			{
				this.binding = this.Server.Bind(0, new FtpModule(SslMode.None));
			}
			this.Server.Start();
		}

		private readonly ServerBinding binding;
		private readonly ServerBinding implicitBinding;

		public FileServer Server { get; }

		public FileServerUser User { get; }

		public string Root { get; }

		public int Port => this.binding.Port;

		/// <summary>
		/// Set only when built with tls: true; otherwise implicitBinding stays null.
		/// </summary>
		public int ImplicitPort => this.implicitBinding.Port;

		public FtpTestClient Connect()
		{
			return new FtpTestClient(this.Port);
		}

		public FtpTestClient LoggedIn()
		{
			FtpTestClient client = this.Connect();
			// Fails the calling test at once unless login answers 230.
			Xunit.Assert.StartsWith("230", client.Login(UserName, Password));
			return client;
		}

		public string PathOf(string name)
		{
			return Path.Combine(this.Root, name);
		}

		public static X509Certificate2 MakeCertificate()
		{
			using (RSA key = RSA.Create(2048))
			{
				// Self-signed for CN=localhost, the name FtpTestClient.Secure gives, and valid
				// from one day before now to one day after.
				CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
			}
		}

		public void Dispose()
		{
			this.Server.Stop();
			try
			{
				// An IOException while deleting the root is ignored.
				Directory.Delete(this.Root, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
