using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Servers
{
	using Core;
	using wstin;

	/// <summary>
	/// Represents configuration parameters for <see cref="FileServer"/>.
	/// </summary>
	/// <seealso cref="FileServer"/>
	/// <seealso cref="ServerSettings"/>
	/// <seealso cref="FileServer.Settings"/>
	public class FileServerSettings : ServerSettings
	{
		internal void SetFtpMaxIdleDuration(int? value, int minimum = 0)
		{
			// Null passes (falls back to MaxIdleDuration); 0 and -1 pass even though they are
			// below the minimum, so with minimum 30 the values 1 to 29 and anything below -1 are
			// rejected.
			if ((value != null) && ((value < minimum) && (value != 0) && (value != -1)))
			{
				throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Invalid value.");
			}
			this.ftpMaxIdleDuration = value;
		}

		internal void SetFtpDataTransferMaxIdleDuration(int value, int minimum = 0)
		{
			// Same rule as the control timeout but without a null case: 0 and -1 always pass,
			// other values must reach the minimum.
			if ((value < minimum) && ((value != 0) && (value != -1)))
			{
				throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Invalid value.");
			}
			this.ftpDataTransferMaxIdleDuration = value;
		}

		/// <summary>
		/// Named lookup for settings that have no public property; names not listed here fall
		/// through to the base class.
		/// </summary>
		internal override object GetSettingValue(string name)
		{
			switch (name)
			{
				case SftpChannelBufferSizeKey:
					return this.SftpChannelBufferSize;
				case SftpReadPermissionsKey:
					return this.SftpReadPermissions;
				case SftpWritePermissionsKey:
					return this.SftpWritePermissions;
				case SftpDirectoryPermissionsKey:
					return this.SftpDirectoryPermissions;
				case AnyKeyAuthenticationKey:
					return this.AllowAuthenticationWithAnyKey;
				case FileSystemErrorLogLevelKey:
					return this.FileSystemErrorLogLevel;
				default:
					return base.GetSettingValue(name);
			}
		}

		internal override void SetSettingValue(string name, object value)
		{
			switch (name)
			{
				case SftpChannelBufferSizeKey:
					// Goes through the property setter, so the range check there still applies and
					// a non-int value throws.
					this.SftpChannelBufferSize = ToInt32Setting(value);
					break;
				case SftpReadPermissionsKey:
					this.SftpReadPermissions = ToInt32Setting(value);
					break;
				case SftpWritePermissionsKey:
					this.SftpWritePermissions = ToInt32Setting(value);
					break;
				case SftpDirectoryPermissionsKey:
					this.SftpDirectoryPermissions = ToInt32Setting(value);
					break;
				case AnyKeyAuthenticationKey:
					// A non-bool value, including null, silently becomes false instead of
					// throwing.
					this.AllowAuthenticationWithAnyKey = value as bool? ?? false;
					break;
				case FileSystemErrorLogLevelKey:
					// A value that is not a LogLevel, including null, falls back to Verbose, the
					// constructor default.
					this.FileSystemErrorLogLevel = value as LogLevel? ?? LogLevel.Verbose;
					break;
				default:
					base.SetSettingValue(name, value);
					break;
			}
		}

		/// <summary>
		/// Accepts only a boxed int; a long or a numeric string is rejected even if its value would
		/// fit.
		/// </summary>
		private static int ToInt32Setting(object value)
		{
			if (!(value is int number))
			{
				throw new ArgumentException("Invalid argument.");
			}
			return number;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the file system root directory should
		/// be physical, i.e. based on the native file system.
		/// </summary>
		public bool UseNativeFilesystem { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether and how files can be accessed by several threads at one time.
		/// </summary>
		/// <seealso cref="FileShare"/>
		public FileShare FileShareMode { get; set; }

		internal FileShare InternalFileShareMode { get; set; }

		/// <summary>
		/// Gets or sets optional host name that server shell displays at prompt and at welcome message.
		/// </summary>
		public string ShellHostName { get; set; }

		/// <summary>
		/// Gets or sets shell welcome message.
		/// </summary>
		public string ShellWelcomeMessage { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the <see cref="ShellWelcomeMessage"/>
		/// is displayed, regardless of device screen size.
		/// </summary>
		public bool ForceShellWelcomeMessage { get; set; }

		/// <summary>
		/// Gets or sets shell user prompt.
		/// </summary>
		public string ShellPrompt { get; set; }

		/// <summary>
		/// Gets or sets shell name.
		/// </summary>
		public string ShellName { get; set; }

		/// <summary>
		/// Gets or sets the emulated ("hardcoded") system type, which FTP's SYST command reports;
		/// null or empty gives "UNIX Type: L8".
		/// </summary>
		public string ShellSystemType { get; set; }

		/// <summary>
		/// Gets or sets the emulated ("hardcoded") server shell (and OS) version.
		/// </summary>
		public string ShellSystemVersion { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether items that are considered hidden in the underlying file system are visible for clients.
		/// </summary>
		public bool ShowHiddenItems { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the virtual file system
		/// should allow paths specified in Windows (backslash-based) format or if only Unix (slash-based)
		/// format can be used.
		/// </summary>
		public bool AcceptWindowsPaths { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the LIST permission should be checked in addition
		/// to READ for SFTPv3/FTP GetItemInfo requests.
		/// </summary>
		public bool GetItemInfoRequiresListPermission { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether file transfer events should be triggered even for failed transfers.
		/// </summary>
		public bool EnableEventsForFailedTransfers { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether server's stream tunneling should enable both
		/// local and remote port forwarding (OpenSSH-compliant clients).
		/// </summary>
		public bool EnableReverseTunneling { get; set; }

		/// <summary>
		/// Gets or sets the maximum supported SSH File Transfer Protocol version.
		/// </summary>
		public int SftpMaxVersion
		{
			get
			{
				return this.sftpMaxVersion;
			}
			set
			{
				// Only SFTP versions 3, 4 and 5 are accepted; the constructor default is 5.
				if (value < 3 || value > 5)
				{
					throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");
				}
				this.sftpMaxVersion = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of outgoing SFTP packets kept in the send queue.
		/// The value must be -1 or greater.
		/// </summary>
		public int SftpMaxSendQueueLength
		{
			get
			{
				return this.sftpMaxSendQueueLength;
			}
			set
			{
				// -1 is the lowest allowed value; anything smaller throws.
				if (value < -1)
				{
					throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");
				}
				this.sftpMaxSendQueueLength = value;
			}
		}

		/// <summary>
		/// Gets or sets the size in bytes of the channel transfer buffer. Default value is 512 kB.
		/// </summary>
		internal int SftpChannelBufferSize
		{
			get
			{
				return this.sftpChannelBufferSize;
			}
			set
			{
				// Allowed range is 128 KiB (131072) to 64 MiB (67108864) inclusive; the 512 KiB
				// default lies inside it.
				if (value < 0x20000 || value > 0x4000000)
				{
					throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");
				}
				this.sftpChannelBufferSize = value;
			}
		}

		internal bool AllowAuthenticationWithAnyKey
		{
			get
			{
				return this.allowAuthenticationWithAnyKey;
			}
			set
			{
				this.allowAuthenticationWithAnyKey = value;
			}
		}

		internal LogLevel FileSystemErrorLogLevel
		{
			get
			{
				return this.fileSystemErrorLogLevel;
			}
			set
			{
				this.fileSystemErrorLogLevel = value;
			}
		}

		internal int SftpReadPermissions
		{
			get
			{
				return this.sftpReadPermissions;
			}
			set
			{
				// The range 0 to 511 is nine permission bits (octal 0 to 777).
				if (value < 0 || value > 511)
				{
					throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");
				}
				this.sftpReadPermissions = value;
			}
		}

		internal int SftpWritePermissions
		{
			get
			{
				return this.sftpWritePermissions;
			}
			set
			{
				if (value < 0 || value > 511)
				{
					throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");
				}
				this.sftpWritePermissions = value;
			}
		}

		internal int SftpDirectoryPermissions
		{
			get
			{
				return this.sftpDirectoryPermissions;
			}
			set
			{
				if (value < 0 || value > 511)
				{
					throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");
				}
				this.sftpDirectoryPermissions = value;
			}
		}

		private static Encoding CheckEncoding(Encoding value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			// Single-byte encodings are always accepted; multi-byte ones only when EncodingTools
			// supports them.
			if (!value.IsSingleByte && !EncodingTools.IsMultiByteSupported(value))
			{
				throw new NotSupportedException("Specified charset is not supported.");
			}
			return value;
		}

		private static FtpProtection CheckProtection(FtpProtection value)
		{
			// Rejects any cast integer that is not one of the three defined members.
			switch (value)
			{
				case FtpProtection.None:
				case FtpProtection.May:
				case FtpProtection.Required:
					return value;
				default:
					throw ErrorHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");
			}
		}

		/// <summary>
		/// Gets or sets shell console encoding.
		/// </summary>
		public Encoding ShellEncoding
		{
			get
			{
				return this.shellEncoding;
			}
			set
			{
				this.shellEncoding = CheckEncoding(value);
			}
		}

		/// <summary>
		/// Gets or sets the encoding of the file and directory names for SFTP protocol.
		/// </summary>
		public Encoding SftpEncoding
		{
			get
			{
				return this.sftpEncoding;
			}
			set
			{
				// Unlike the shell and FTP encodings, this setter skips the single-byte/multi-byte
				// support check and only rejects null.
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				this.sftpEncoding = value;
			}
		}

		/// <summary>
		/// Gets or sets the encoding of the file and directory names for FTP protocol.
		/// </summary>
		public Encoding FtpEncoding
		{
			get
			{
				return this.ftpEncoding;
			}
			set
			{
				this.ftpEncoding = CheckEncoding(value);
			}
		}

		/// <summary>
		/// Gets or sets a value inticating wehther FTP control connection supports TLS.
		/// </summary>
		/// <seealso cref="FtpProtection"/>
		public FtpProtection FtpControlProtection
		{
			get
			{
				return this.ftpControlProtection;
			}
			set
			{
				this.ftpControlProtection = CheckProtection(value);
			}
		}

		/// <summary>
		/// Gets or sets a value specifying whether FTP clients will be allowed to establish SSL-protected
		/// FTP data connections.
		/// </summary>
		/// <seealso cref="FtpProtection"/>
		public FtpProtection FtpDataProtection
		{
			get
			{
				return this.ftpDataProtection;
			}
			set
			{
				this.ftpDataProtection = CheckProtection(value);
			}
		}

		/// <summary>
		/// Gets or sets whether the password of PASS is masked in the log.
		/// </summary>
		internal bool FtpHidePassword
		{
			get
			{
				return this.ftpHidePassword;
			}
			set
			{
				this.ftpHidePassword = value;
			}
		}

		/// <summary>
		/// Gets or sets whether data connections may go to or come from hosts other than the
		/// client's.
		/// </summary>
		internal bool FtpAllowForeignDataConnections
		{
			get
			{
				return this.ftpAllowForeignDataConnections;
			}
			set
			{
				this.ftpAllowForeignDataConnections = value;
			}
		}

		internal bool FtpOption3
		{
			get
			{
				return this.ftpOption3;
			}
			set
			{
				this.ftpOption3 = value;
			}
		}

		internal bool FtpOption4
		{
			get
			{
				return this.ftpOption4;
			}
			set
			{
				this.ftpOption4 = value;
			}
		}

		/// <summary>
		/// Seconds to milliseconds; a null FTP value means the general MaxIdleDuration is used,
		/// e.g. 60 s gives 60000 ms. -1 becomes -1000 and 0 stays 0, so callers must treat negative
		/// results as unlimited.
		/// </summary>
		internal long FtpMaxIdleMilliseconds => (this.FtpMaxIdleDuration ?? this.MaxIdleDuration) * 1000;

		/// <summary>
		/// Gets or sets the maximum time (in seconds) to wait for the client to send a
		/// command on the control channel before disconnecting. The value
		/// can also be -1 (unlimited), 0, null (use default value), or a value greater than or equal to 30.
		/// The default value of the property is null, which makes the server use the general idle duration.
		/// </summary>
		/// <seealso cref="FtpDataTransferMaxIdleDuration"/>
		public int? FtpMaxIdleDuration
		{
			get
			{
				return this.ftpMaxIdleDuration;
			}
			// Minimum of 30 seconds, apart from the special values null, 0 and -1.
			set => SetFtpMaxIdleDuration(value, 30);
		}

		/// <summary>
		/// For example 30 s becomes 30000 ms; -1 becomes -1000, so a negative result has to be read
		/// as unlimited.
		/// </summary>
		internal long FtpDataTransferMaxIdleMilliseconds => this.ftpDataTransferMaxIdleDuration * 1000;

		/// <summary>
		/// Gets or sets the maximum time (in seconds) for which the server will wait on 
		/// the data transfer (data) channel to send or receive a data packet 
		/// before disconnecting. The value can also be -1 (unlimited), 0,
		/// or a value greater than or equal to 10.
		/// </summary>
		public int FtpDataTransferMaxIdleDuration
		{
			get
			{
				return this.ftpDataTransferMaxIdleDuration;
			}
			// Minimum of 10 seconds, apart from the special values 0 and -1.
			set => SetFtpDataTransferMaxIdleDuration(value, 10);
		}

		/// <summary>
		/// Gets or sets the range of TCP/IP ports that are used for FTP data channel communication.
		/// </summary>
		public PortRange FtpDataPortRange { get; set; }
		/// <summary>
		/// Gets or sets whether the shutdown of the control connection waits for the client's
		/// confirmation.
		/// </summary>
		internal bool FtpWaitForControlShutdownConfirmation
		{
			get
			{
				return this.ftpWaitForControlShutdownConfirmation;
			}
			set
			{
				this.ftpWaitForControlShutdownConfirmation = value;
			}
		}

		/// <summary>
		/// Gets or sets whether the shutdown of a data connection waits for the client's
		/// confirmation.
		/// </summary>
		internal bool FtpWaitForDataShutdownConfirmation
		{
			get
			{
				return this.ftpWaitForDataShutdownConfirmation;
			}
			set
			{
				this.ftpWaitForDataShutdownConfirmation = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether FTP data connections are required to resume
		/// the TLS session of the control connection.
		/// </summary>
		public bool FtpRequireDataSessionResumption { get; set; }
		internal bool FtpDataOption3
		{
			get
			{
				return this.ftpDataOption3;
			}
			set
			{
				this.ftpDataOption3 = value;
			}
		}

		/// <summary>
		/// Gets or sets external IP address for passive-mode FTP data connections.
		/// </summary>
		/// <remarks>
		/// Only IPv4 addresses are accepted.
		/// </remarks>
		public IPAddress FtpServerAddress
		{
			get
			{
				return this.ftpServerAddress;
			}
			set
			{
				// Null is allowed and clears the address; any non-IPv4 family, including IPv6, is
				// rejected.
				if (value != null && value.AddressFamily != AddressFamily.InterNetwork)
				{
					throw new ArgumentException("IPv4 address is required.");
				}
				this.ftpServerAddress = value;
			}
		}

		internal string FtpServerAddressString { get; set; }

		/// <summary>
		/// Gets or sets delegate which is called when FTP session wants to get server endpoint.
		/// </summary>
		public Func<ServerSession, IPEndPoint, Task<IPEndPoint>> FtpGetServerEndPoint { get; set; }

		/// <summary>
		/// How long the session waits for its running tasks to end (on close and when a transfer
		/// is cancelled).
		/// </summary>
		internal readonly TimeSpan taskWaitTimeout = TimeSpan.FromSeconds(20d);

		/// <summary>
		/// Shutdown timeout of the control connection.
		/// </summary>
		internal readonly TimeSpan controlShutdownTimeout = TimeSpan.FromSeconds(15d);

		/// <summary>
		/// Shutdown timeout of a data connection.
		/// </summary>
		internal readonly TimeSpan dataShutdownTimeout = TimeSpan.FromSeconds(10d);
		internal readonly TimeSpan Timeout4 = TimeSpan.FromSeconds(15d);

		/// <summary>
		/// How long disposing a connection's transport (TLS) may take.
		/// </summary>
		internal readonly TimeSpan transportDisposeTimeout = TimeSpan.FromSeconds(10d);
		private readonly FileServer server;
		private SshParameters sshParameters;
		private DiffieHellmanParametersCache dhParametersCache;
		private bool isReadOnly;
		private Encoding shellEncoding;
		private Encoding sftpEncoding;
		private Encoding ftpEncoding;
		private FtpProtection ftpControlProtection;
		private FtpProtection ftpDataProtection;
		private TlsParameters tlsParameters;
		private IPAddress ftpServerAddress;
		private int? ftpMaxIdleDuration;
		private int ftpDataTransferMaxIdleDuration;
		private int sftpMaxVersion;
		private int sftpMaxSendQueueLength;
		private int sftpChannelBufferSize;
		private const string SftpChannelBufferSizeKey = "SftpChannelBufferSize";
		private bool allowAuthenticationWithAnyKey;
		private const string AnyKeyAuthenticationKey = "AllowAuthenticationWithAnyKey";
		private LogLevel fileSystemErrorLogLevel;
		private const string FileSystemErrorLogLevelKey = "FileSystemErrorLogLevel";
		private int sftpReadPermissions;
		private int sftpWritePermissions;
		private int sftpDirectoryPermissions;
		private const string SftpReadPermissionsKey = "SftpReadPermissions";
		private const string SftpWritePermissionsKey = "SftpWritePermissions";
		private const string SftpDirectoryPermissionsKey = "SftpDirectoryPermissions";
		private bool ftpHidePassword;
		private bool ftpAllowForeignDataConnections;
		private bool ftpOption3;
		private bool ftpOption4;
		private bool ftpWaitForControlShutdownConfirmation;
		private bool ftpWaitForDataShutdownConfirmation;
		private bool ftpDataOption3;
		private string internalTag;

		/// <summary>
		/// Settings defaults are applied here; properties are set through their setters where a
		/// check applies, and backing fields are written directly where the default is known to be
		/// in range.
		/// </summary>
		internal FileServerSettings(FileServer server)
		{
			this.server = server;
			this.sshParameters = new SshParameters();
			this.dhParametersCache = new DiffieHellmanParametersCache();
			this.UseNativeFilesystem = true;
			// By default other openers may read or delete a file that the server has open, but not
			// write to it.
			this.FileShareMode = FileShare.Read | FileShare.Delete;
			this.ShellEncoding = Encoding.UTF8;
			this.SftpEncoding = Encoding.UTF8;
			this.FtpEncoding = Encoding.UTF8;
			this.FtpControlProtection = FtpProtection.Required;
			this.FtpDataProtection = FtpProtection.Required;
			this.FtpHidePassword = true;
			this.FtpDataTransferMaxIdleDuration = 30;
			this.FtpWaitForDataShutdownConfirmation = true;
			this.FtpWaitForControlShutdownConfirmation = true;
			this.FtpRequireDataSessionResumption = true;
			this.FtpDataOption3 = true;
			this.tlsParameters = new TlsParameters();
			this.tlsParameters.Entity = TlsConnectionEnd.Server;
			// The server side requires secure renegotiation but still lets clients start one.
			this.tlsParameters.Options |= TlsOptions.RequireSecureRenegotiation | TlsOptions.AllowClientRenegotiation;
			this.ShowHiddenItems = true;
			this.sftpMaxVersion = 5;
			this.sftpChannelBufferSize = 524288;
			// 256, 128 and 320 are octal 400, 200 and 500, i.e. the owner read bit, the owner
			// write bit, and owner read plus execute.
			this.sftpReadPermissions = 256;
			this.sftpWritePermissions = 128;
			this.sftpDirectoryPermissions = 320;
			this.FileSystemErrorLogLevel = LogLevel.Verbose;
			DiffieHellmanParameters parameters = default(DiffieHellmanParameters);
			// The array holds pairs: the prime at even indexes and its generator at the following
			// odd index, so its length must be even.
			byte[][] groups = DiffieHellmanGroups.Parameters;
			this.dhParametersCache.GetDiffieHellmanKeySizeRange(out int minKeySize, out int maxKeySize);
			for (int i = 0; i < groups.Length; i += 2)
			{
				byte[] prime = groups[i];
				byte[] generator = groups[i + 1];
				// Key size in bits taken from the prime length, e.g. a 256-byte prime gives 2048
				// bits.
				int keySize = prime.Length * 8;
				// Only groups within the cache's supported key size range are added; the rest are
				// skipped.
				if (keySize >= minKeySize && keySize <= maxKeySize)
				{
					// The same struct is reused; filling it again is safe because it is a value
					// type, so AddParameters keeps its own copy of the two array references.
					parameters.P = prime;
					parameters.G = generator;
					this.dhParametersCache.AddParameters(parameters, keySize);
				}
			}
		}

		/// <summary>
		/// Creates a clone of this <see cref="FileServerSettings"/> instance. When cloned, the settings is set to read-only.
		/// </summary>
		/// <param name="cloneSshParameters">Whether to clone SSH parameters.</param>
		/// <param name="cloneTlsParameters">Whether to clone TLS parameters.</param>
		/// <returns>Returns a clone of this <see cref="FileServerSettings"/> instance.</returns>
		internal FileServerSettings CloneReadOnly(bool cloneSshParameters = true, bool cloneTlsParameters = true)
		{
			// MemberwiseClone is shallow: encodings, the server reference and the DH cache stay
			// shared with the original, and only the parameter objects chosen below are
			// deep-cloned.
			FileServerSettings fileServerSettings = (FileServerSettings)this.MemberwiseClone();
			// Read-only blocks replacing the TLS, SSH and DH cache objects; all other properties
			// stay writable on the clone.
			fileServerSettings.isReadOnly = true;
			// When false, the clone shares the same SshParameters instance, so changes made to it
			// are visible through both.
			if (cloneSshParameters)
			{
				fileServerSettings.sshParameters = sshParameters.Clone();
			}
			if (cloneTlsParameters)
			{
				fileServerSettings.tlsParameters = this.tlsParameters.Clone();
			}
			return fileServerSettings;
		}

		/// <summary>
		/// Gets or sets TLS/SSL parameters for FTP/TLS connections.
		/// </summary>
		public TlsParameters TlsParameters
		{
			get => this.tlsParameters;
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				// Checked after the null test, so null throws ArgumentNullException even on a
				// read-only clone.
				if (this.isReadOnly)
				{
					throw new InvalidOperationException("Cannot set TLS parameters on a cloned instance.");
				}
				this.tlsParameters = value;
			}
		}

		/// <summary>
		/// Gets or sets SSH parameters for SSH connections.
		/// </summary>
		public SshParameters SshParameters
		{
			get
			{
				return this.sshParameters;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				if (this.isReadOnly)
				{
					throw new InvalidOperationException("Cannot set SSH parameters on a cloned instance.");
				}
				this.sshParameters = value;
				// Unlike TlsParameters, replacing SSH parameters notifies the server.
				this.server.OnSettingsChanged();
			}
		}
		internal string InternalTag
		{
			get
			{
				return this.internalTag;
			}
			set
			{
				this.internalTag = value;
			}
		}

		/// <summary>
		/// Gets or sets pre-computed Diffie-Hellman parameters for FTP/TLS connections.
		/// </summary>
		/// <seealso cref="DiffieHellmanParametersCache"/>
		public DiffieHellmanParametersCache DiffieHellmanParametersCache
		{
			get
			{
				return this.dhParametersCache;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				if (this.isReadOnly)
				{
					throw new InvalidOperationException("Cannot set DH parameters cache on a cloned instance.");
				}
				this.dhParametersCache = value;
				// The server is notified of the new cache, the same way as for SshParameters.
				this.server.OnSettingsChanged();
			}
		}
	}
}
