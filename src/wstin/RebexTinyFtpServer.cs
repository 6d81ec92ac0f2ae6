using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;

namespace wstin
{
	internal partial class FtpSessionHandler : bphfd, IDisposable, fffhi, vdacx
	{
		/// <summary>
		/// Each reply starts with a three-digit code whose first digit gives its class: 1
		/// preliminary, 2 completion, 3 more input needed, 4 transient failure, 5 permanent
		/// failure.
		/// </summary>
		private const string ReadyReply = "220 Rebex FTP Server ready.";

		private const string CannotOpenDataConnectionReply = "425 Cannot open data connection.";

		private const string DataConnectionTimedOutReply = "425 Attempt to open data connection timed out.";

		private const string SecureDataConnectionTimedOutReply = "425 Attempt to secure data connection timed out.";

		private const string CannotSecureDataConnectionReply = "425 Cannot secure data connection.";

		private const string TlsResumptionRequiredReply = "425 Cannot secure data connection - TLS session resumption required.";

		private const string CommandTooLongReply = "500 Command too long.";

		/// <summary>
		/// After sending EPSV ALL, a client has declared that it will use only EPSV to set up data
		/// connections.
		/// </summary>
		private const string NotAllowedAfterEpsvAllReply = "500 Command not allowed after 'EPSV ALL'.";

		/// <summary>
		/// A PASV reply can only carry an IPv4 address and port, so on IPv6 connections EPSV is the
		/// way to set up passive data transfers.
		/// </summary>
		private const string PasvNotAllowedOnIpv6Reply = "500 'PASV' not allowed when using IPv6.";

		private const string InvalidArgumentReply = "501 Invalid argument.";

		private const string AuthDisabledReply = "502 'AUTH' command disabled.";

		private const string ExpectedRntoReply = "503 Expected 'RNTO' command.";

		private const string ExpectedRnfrReply = "503 Expected 'RNFR' before 'RNTO' command.";

		private const string ExpectedAuthReply = "503 Expected 'AUTH' command.";

		/// <summary>
		/// Both placeholders are {0}, so a single argument, the command name, fills both places.
		/// </summary>
		private const string CommandAfterRestReply = "503 Cannot process '{0}' command after 'REST'. Canceling 'REST' settings. Send '{0}' again now.";

		private const string NotLoggedInReply = "530 Not logged in.";

		private const string PassExpectedReply = "530 Not logged in. 'PASS' command expected.";

		private const string AcctExpectedReply = "530 Not logged in. 'ACCT' command expected.";

		private const string InternalErrorReply = "550 Internal server error.";

		private const string InvalidPathReply = "550 Invalid path.";

		private const string OperationTimedOutReply = "550 Operation timed out.";

		private const string NoSuchFileReply = "550 No such file or directory.";

		/// <summary>
		/// Static, so this and the other cached builders are shared by every session handler rather
		/// than created per session.
		/// </summary>
		private static readonly fyuzi cachedText1;

		private static readonly fyuzi cachedText2;

		private static readonly fyuzi cachedText3;

		private static readonly fyuzi cachedText4;

		private static readonly fyuzi cachedText5;

		private static readonly fyuzi cachedText6;

		internal const string ProtocolName = "FTP";

		/// <summary>
		/// The well-known FTP control port.
		/// </summary>
		private const int DefaultPort = 21;

		/// <summary>
		/// The well-known port for FTP over implicit TLS, where TLS starts before any reply is
		/// sent.
		/// </summary>
		private const int DefaultImplicitTlsPort = 990;

		private const int DefaultTimeout = 60000;

		/// <summary>
		/// 4096 bytes, or 4 KiB.
		/// </summary>
		private const int SmallBufferSize = 4096;

		/// <summary>
		/// 65536 bytes, or 64 KiB.
		/// </summary>
		private const int LargeBufferSize = 65536;

		/// <summary>
		/// Created lazily and then reused by GetReplyBuilder.
		/// </summary>
		private fyuzi replyBuilder;

		private readonly eibil owner;

		private readonly FileServerSettings settings;

		private readonly int sessionNumber;

		private readonly mqacr controlChannel;

		private readonly bpmer context;

		private readonly odlru options;

		private readonly Rebex.Net.SslMode sslMode;

		private readonly FtpProtection controlProtection;

		private readonly FtpProtection dataProtection;

		private readonly CertificateChain[] certificates;

		private readonly TlsParameters tlsParameters;

		private readonly myaob services;

		private readonly string serverText;

		private readonly bool pathFlag;

		private readonly DateTime startTime;

		private readonly sbbcq reportOptions;

		private readonly gugcr fileSystem;

		private readonly dtrmg dataState;

		/// <summary>
		/// Once cancelled, ShouldReportPrimary and ShouldReportSecondary return false for every
		/// error.
		/// </summary>
		private readonly CancellationTokenSource shutdownSource;

		/// <summary>
		/// Cancelled by OnTimeout for control-connection timeouts.
		/// </summary>
		private CancellationTokenSource controlCancellation;

		/// <summary>
		/// Cancelled by OnTimeout for data-connection timeouts.
		/// </summary>
		private CancellationTokenSource dataCancellation;

		private Task sessionTask;

		private ServerSession session;

		private btdmz timeoutState;

		private string userName;

		private Exception lastError;

		/// <summary>
		/// Cleared by CloseDataSocket unless it is called with keepField set.
		/// </summary>
		private Socket dataSocket;

		/// <summary>
		/// Grown by GetBuffer. It starts as a default segment with Count 0.
		/// </summary>
		private ArraySegment<byte> buffer;

		private bgest transferState;

		private hcvwl listingState;

		private tpizt pathResolver;

		private nnzse listFormat;

		private string pendingPath;

		private bool stateFlag;

		private object syncRoot;

		private string workingPath;

		private EventHandler<ztthi<Exception>> errorHandler;

		internal CertificateChain ControlCertificate => controlChannel.ajvsh;
	}
}

namespace wstin
{
	internal partial class FtpSessionHandler
	{
		/// <summary>
		/// Each of these methods only creates its state machine, stores this and its arguments, and
		/// starts it. The command's work runs inside the machine, and the returned task completes
		/// when the machine finishes.
		/// </summary>
		[mcrvt(typeof(ij))]
		internal Task HandleCommand01Async()
		{
			ij stateMachine = default(ij);
			stateMachine.vhoai = jbwfi.frtvj();
			stateMachine.aonya = this;
			// -1 marks the machine as not yet started.
			stateMachine.guixa = -1;
			stateMachine.vhoai.cnwrp(ref stateMachine);
			return stateMachine.vhoai.knymi;
		}

		[mcrvt(typeof(ik))]
		internal Task HandleCommand02Async(string argument)
		{
			ik stateMachine = default(ik);
			stateMachine.igvze = jbwfi.frtvj();
			stateMachine.wlruv = this;
			stateMachine.guygt = argument;
			stateMachine.sfuis = -1;
			stateMachine.igvze.cnwrp(ref stateMachine);
			return stateMachine.igvze.knymi;
		}

		[mcrvt(typeof(il))]
		internal Task HandleCommand03Async()
		{
			il stateMachine = default(il);
			stateMachine.duria = jbwfi.frtvj();
			stateMachine.vqrsi = this;
			stateMachine.qioix = -1;
			stateMachine.duria.cnwrp(ref stateMachine);
			return stateMachine.duria.knymi;
		}

		[mcrvt(typeof(im))]
		internal Task HandleCommand04Async()
		{
			im stateMachine = default(im);
			stateMachine.ypaho = jbwfi.frtvj();
			stateMachine.tssfx = this;
			stateMachine.sinqf = -1;
			stateMachine.ypaho.cnwrp(ref stateMachine);
			return stateMachine.ypaho.knymi;
		}

		[mcrvt(typeof(io))]
		internal Task HandleCommand05Async()
		{
			io stateMachine = default(io);
			stateMachine.iwcyg = jbwfi.frtvj();
			stateMachine.mhhfv = this;
			stateMachine.msbmo = -1;
			stateMachine.iwcyg.cnwrp(ref stateMachine);
			return stateMachine.iwcyg.knymi;
		}

		[mcrvt(typeof(ip))]
		internal Task HandleCommand06Async(string argument)
		{
			ip stateMachine = default(ip);
			stateMachine.lhdxc = jbwfi.frtvj();
			stateMachine.hrlzt = this;
			stateMachine.jjcki = argument;
			stateMachine.diuoz = -1;
			stateMachine.lhdxc.cnwrp(ref stateMachine);
			return stateMachine.lhdxc.knymi;
		}

		[mcrvt(typeof(iq))]
		internal Task HandleCommand07Async(string argument)
		{
			iq stateMachine = default(iq);
			stateMachine.oreri = jbwfi.frtvj();
			stateMachine.qxmiz = this;
			stateMachine.gerzm = argument;
			stateMachine.etuap = -1;
			stateMachine.oreri.cnwrp(ref stateMachine);
			return stateMachine.oreri.knymi;
		}

		[mcrvt(typeof(ir))]
		internal Task HandleCommand08Async(string argument)
		{
			ir stateMachine = default(ir);
			stateMachine.ennsx = jbwfi.frtvj();
			stateMachine.yoptb = this;
			stateMachine.efvcd = argument;
			stateMachine.uguht = -1;
			stateMachine.ennsx.cnwrp(ref stateMachine);
			return stateMachine.ennsx.knymi;
		}

		[mcrvt(typeof(it))]
		internal Task HandleCommand09Async(string argument)
		{
			it stateMachine = default(it);
			stateMachine.ficil = jbwfi.frtvj();
			stateMachine.jtetk = this;
			stateMachine.qpkzp = argument;
			stateMachine.itebh = -1;
			stateMachine.ficil.cnwrp(ref stateMachine);
			return stateMachine.ficil.knymi;
		}

		[mcrvt(typeof(iu))]
		internal Task HandleCommand10Async(string argument)
		{
			iu stateMachine = default(iu);
			stateMachine.xgojb = jbwfi.frtvj();
			stateMachine.rtiuv = this;
			stateMachine.qyiod = argument;
			stateMachine.rbnjr = -1;
			stateMachine.xgojb.cnwrp(ref stateMachine);
			return stateMachine.xgojb.knymi;
		}

		[mcrvt(typeof(iw))]
		internal Task HandleCommand11Async(string argument)
		{
			iw stateMachine = default(iw);
			stateMachine.qebmd = jbwfi.frtvj();
			stateMachine.ulnpm = this;
			stateMachine.pknzv = argument;
			stateMachine.ismeo = -1;
			stateMachine.qebmd.cnwrp(ref stateMachine);
			return stateMachine.qebmd.knymi;
		}

		[mcrvt(typeof(ix))]
		internal Task HandleCommand12Async(string argument)
		{
			ix stateMachine = default(ix);
			stateMachine.eodpr = jbwfi.frtvj();
			stateMachine.lclyh = this;
			stateMachine.rtqqz = argument;
			stateMachine.cqtxl = -1;
			stateMachine.eodpr.cnwrp(ref stateMachine);
			return stateMachine.eodpr.knymi;
		}

		[mcrvt(typeof(iy))]
		internal Task HandleCommand13Async(string argument)
		{
			iy stateMachine = default(iy);
			stateMachine.pjnoj = jbwfi.frtvj();
			stateMachine.lvkaq = this;
			stateMachine.bnggd = argument;
			stateMachine.viyxt = -1;
			stateMachine.pjnoj.cnwrp(ref stateMachine);
			return stateMachine.pjnoj.knymi;
		}

		[mcrvt(typeof(iz))]
		internal Task HandleCommand14Async(string argument)
		{
			iz stateMachine = default(iz);
			stateMachine.vfqun = jbwfi.frtvj();
			stateMachine.xssle = this;
			stateMachine.rqofs = argument;
			stateMachine.nowmh = -1;
			stateMachine.vfqun.cnwrp(ref stateMachine);
			return stateMachine.vfqun.knymi;
		}

		[mcrvt(typeof(ja))]
		internal Task HandleCommand15Async(string argument)
		{
			ja stateMachine = default(ja);
			stateMachine.ktblk = jbwfi.frtvj();
			stateMachine.xudsg = this;
			stateMachine.zmbiw = -1;
			stateMachine.ktblk.cnwrp(ref stateMachine);
			return stateMachine.ktblk.knymi;
		}

		[mcrvt(typeof(jb))]
		internal Task HandleCommand16Async(string argument)
		{
			jb stateMachine = default(jb);
			stateMachine.smxsg = jbwfi.frtvj();
			stateMachine.cvnuc = this;
			stateMachine.pfggq = argument;
			stateMachine.dretl = -1;
			stateMachine.smxsg.cnwrp(ref stateMachine);
			return stateMachine.smxsg.knymi;
		}

		[mcrvt(typeof(jc))]
		internal Task HandleCommand17Async()
		{
			jc stateMachine = default(jc);
			stateMachine.obhox = jbwfi.frtvj();
			stateMachine.ewfbu = this;
			stateMachine.ahsnp = -1;
			stateMachine.obhox.cnwrp(ref stateMachine);
			return stateMachine.obhox.knymi;
		}

		[mcrvt(typeof(jd))]
		internal Task HandleCommand18Async(string argument)
		{
			jd stateMachine = default(jd);
			stateMachine.ihnou = jbwfi.frtvj();
			stateMachine.vldjh = this;
			stateMachine.nzkmh = argument;
			stateMachine.ejipd = -1;
			stateMachine.ihnou.cnwrp(ref stateMachine);
			return stateMachine.ihnou.knymi;
		}

		[mcrvt(typeof(je))]
		internal Task HandleCommand19Async()
		{
			je stateMachine = default(je);
			stateMachine.zeyre = jbwfi.frtvj();
			stateMachine.fkekh = this;
			stateMachine.cuwdf = -1;
			stateMachine.zeyre.cnwrp(ref stateMachine);
			return stateMachine.zeyre.knymi;
		}

		[mcrvt(typeof(jf))]
		internal Task HandleCommand20Async(string argument)
		{
			jf stateMachine = default(jf);
			stateMachine.kcgsr = jbwfi.frtvj();
			stateMachine.ifljv = this;
			stateMachine.qybhk = argument;
			stateMachine.exyrm = -1;
			stateMachine.kcgsr.cnwrp(ref stateMachine);
			return stateMachine.kcgsr.knymi;
		}

		[mcrvt(typeof(jg))]
		internal Task HandleCommand21Async(string argument)
		{
			jg stateMachine = default(jg);
			stateMachine.hhmza = jbwfi.frtvj();
			stateMachine.acmfx = this;
			stateMachine.hbjtm = argument;
			stateMachine.isbeu = -1;
			stateMachine.hhmza.cnwrp(ref stateMachine);
			return stateMachine.hhmza.knymi;
		}

		[mcrvt(typeof(jh))]
		internal Task HandleCommand22Async(string argument)
		{
			jh stateMachine = default(jh);
			stateMachine.vqkky = jbwfi.frtvj();
			stateMachine.wqtuf = this;
			stateMachine.rccut = argument;
			stateMachine.rchid = -1;
			stateMachine.vqkky.cnwrp(ref stateMachine);
			return stateMachine.vqkky.knymi;
		}

		[mcrvt(typeof(ji))]
		internal Task HandleCommand23Async(string argument)
		{
			ji stateMachine = default(ji);
			stateMachine.gzzur = jbwfi.frtvj();
			stateMachine.nmthq = this;
			stateMachine.btdud = argument;
			stateMachine.lldie = -1;
			stateMachine.gzzur.cnwrp(ref stateMachine);
			return stateMachine.gzzur.knymi;
		}

		[mcrvt(typeof(jj))]
		internal Task HandleCommand24Async(string argument)
		{
			jj stateMachine = default(jj);
			stateMachine.grqhc = jbwfi.frtvj();
			stateMachine.oxpmu = this;
			stateMachine.amhmj = argument;
			stateMachine.ceguo = -1;
			stateMachine.grqhc.cnwrp(ref stateMachine);
			return stateMachine.grqhc.knymi;
		}

		[mcrvt(typeof(jk))]
		internal Task HandleCommand25Async(string argument)
		{
			jk stateMachine = default(jk);
			stateMachine.rpptp = jbwfi.frtvj();
			stateMachine.yesss = this;
			stateMachine.vtomp = argument;
			stateMachine.etbgf = -1;
			stateMachine.rpptp.cnwrp(ref stateMachine);
			return stateMachine.rpptp.knymi;
		}

		[mcrvt(typeof(jl))]
		internal Task HandleCommand26Async(string argument)
		{
			jl stateMachine = default(jl);
			stateMachine.igejt = jbwfi.frtvj();
			stateMachine.muxve = this;
			stateMachine.lnufj = argument;
			stateMachine.jkxnj = -1;
			stateMachine.igejt.cnwrp(ref stateMachine);
			return stateMachine.igejt.knymi;
		}

		[mcrvt(typeof(jm))]
		internal Task HandleCommand27Async(string argument)
		{
			jm stateMachine = default(jm);
			stateMachine.sndpw = jbwfi.frtvj();
			stateMachine.tsbtp = this;
			stateMachine.wmxoi = argument;
			stateMachine.ylqyl = -1;
			stateMachine.sndpw.cnwrp(ref stateMachine);
			return stateMachine.sndpw.knymi;
		}

		[mcrvt(typeof(jn))]
		internal Task HandleCommand28Async(string argument)
		{
			jn stateMachine = default(jn);
			stateMachine.xrjli = jbwfi.frtvj();
			stateMachine.aaqjr = this;
			stateMachine.mbmvo = argument;
			stateMachine.wfcwc = -1;
			stateMachine.xrjli.cnwrp(ref stateMachine);
			return stateMachine.xrjli.knymi;
		}

		[mcrvt(typeof(jo))]
		internal Task HandleCommand29Async(string argument, bool flag)
		{
			jo stateMachine = default(jo);
			stateMachine.lovqc = jbwfi.frtvj();
			stateMachine.rejkl = this;
			stateMachine.noutk = argument;
			stateMachine.ejsdk = flag;
			stateMachine.otyjl = -1;
			stateMachine.lovqc.cnwrp(ref stateMachine);
			return stateMachine.lovqc.knymi;
		}

		[mcrvt(typeof(jp))]
		internal Task HandleCommand30Async(string argument)
		{
			jp stateMachine = default(jp);
			stateMachine.jytzb = jbwfi.frtvj();
			stateMachine.jpuqh = this;
			stateMachine.wigob = argument;
			stateMachine.vnqmm = -1;
			stateMachine.jytzb.cnwrp(ref stateMachine);
			return stateMachine.jytzb.knymi;
		}

		[mcrvt(typeof(jq))]
		internal Task HandleCommand31Async(string argument, string value)
		{
			jq stateMachine = default(jq);
			stateMachine.jjyug = jbwfi.frtvj();
			stateMachine.gyrvi = this;
			stateMachine.gxoja = value;
			stateMachine.ijyif = -1;
			stateMachine.jjyug.cnwrp(ref stateMachine);
			return stateMachine.jjyug.knymi;
		}

		[mcrvt(typeof(jr))]
		internal Task HandleCommand32Async(string argument)
		{
			jr stateMachine = default(jr);
			stateMachine.suhgs = jbwfi.frtvj();
			stateMachine.gfjot = this;
			stateMachine.hszdw = argument;
			stateMachine.ttani = -1;
			stateMachine.suhgs.cnwrp(ref stateMachine);
			return stateMachine.suhgs.knymi;
		}

		[mcrvt(typeof(js))]
		internal Task HandleCommand33Async(string argument)
		{
			js stateMachine = default(js);
			stateMachine.sfden = jbwfi.frtvj();
			stateMachine.uqrlf = this;
			stateMachine.bczgl = argument;
			stateMachine.iefdl = -1;
			stateMachine.sfden.cnwrp(ref stateMachine);
			return stateMachine.sfden.knymi;
		}

		[mcrvt(typeof(jt))]
		internal Task HandleCommand34Async(string argument)
		{
			jt stateMachine = default(jt);
			stateMachine.bjjlm = jbwfi.frtvj();
			stateMachine.yzulj = this;
			stateMachine.wwogv = argument;
			stateMachine.zukjg = -1;
			stateMachine.bjjlm.cnwrp(ref stateMachine);
			return stateMachine.bjjlm.knymi;
		}

		[mcrvt(typeof(ju))]
		internal Task HandleCommand35Async(string argument, string value, bool flag)
		{
			ju stateMachine = default(ju);
			stateMachine.ggwbl = jbwfi.frtvj();
			stateMachine.zpvwv = this;
			stateMachine.wmwmp = argument;
			stateMachine.dytbd = value;
			stateMachine.dldbz = flag;
			stateMachine.jnauz = -1;
			stateMachine.ggwbl.cnwrp(ref stateMachine);
			return stateMachine.ggwbl.knymi;
		}

		[mcrvt(typeof(jv))]
		internal Task HandleCommand36Async(string argument, string value, bool flag)
		{
			jv stateMachine = default(jv);
			stateMachine.ehyhq = jbwfi.frtvj();
			stateMachine.wxvnz = this;
			stateMachine.qtvfl = argument;
			stateMachine.sbfew = value;
			stateMachine.clxxk = flag;
			stateMachine.ltjjy = -1;
			stateMachine.ehyhq.cnwrp(ref stateMachine);
			return stateMachine.ehyhq.knymi;
		}

		[mcrvt(typeof(jw))]
		internal Task HandleCommand37Async(string argument, string value)
		{
			jw stateMachine = default(jw);
			stateMachine.ekfxp = jbwfi.frtvj();
			stateMachine.dyahf = this;
			stateMachine.jhicv = value;
			stateMachine.bgray = -1;
			stateMachine.ekfxp.cnwrp(ref stateMachine);
			return stateMachine.ekfxp.knymi;
		}

		[mcrvt(typeof(jx))]
		internal Task HandleCommand38Async(string argument, string value, idows mode)
		{
			jx stateMachine = default(jx);
			stateMachine.zesiw = jbwfi.frtvj();
			stateMachine.iratx = this;
			stateMachine.ypnry = value;
			stateMachine.tejrj = mode;
			stateMachine.isooq = -1;
			stateMachine.zesiw.cnwrp(ref stateMachine);
			return stateMachine.zesiw.knymi;
		}

		/// <summary>
		/// Omitting filter or builder leaves them null inside the machine.
		/// </summary>
		[mcrvt(typeof(jy))]
		private Task<bqvha> SendListingAsync(mqacr channel, idows mode, fetxb directory, nnzse format, Regex filter = null, fyuzi builder = null)
		{
			jy stateMachine = default(jy);
			stateMachine.snjbi = oiohz<bqvha>.dxtnr();
			stateMachine.edghy = this;
			stateMachine.getxw = channel;
			stateMachine.drdsb = mode;
			stateMachine.yftfo = directory;
			stateMachine.oypai = format;
			stateMachine.vziuu = filter;
			stateMachine.jeaxv = builder;
			stateMachine.asadm = -1;
			stateMachine.snjbi.sdjqz(ref stateMachine);
			return stateMachine.snjbi.upgzy;
		}

		[mcrvt(typeof(jz))]
		internal Task HandleCommand39Async(string argument)
		{
			jz stateMachine = default(jz);
			stateMachine.myxmp = jbwfi.frtvj();
			stateMachine.zaxkg = this;
			stateMachine.sboam = argument;
			stateMachine.sgbil = -1;
			stateMachine.myxmp.cnwrp(ref stateMachine);
			return stateMachine.myxmp.knymi;
		}

		[mcrvt(typeof(ka))]
		private Task<bqvha> TransferFileAsync(mqacr channel, lftsb file)
		{
			ka stateMachine = default(ka);
			stateMachine.cklvt = oiohz<bqvha>.dxtnr();
			stateMachine.zjwqb = this;
			stateMachine.olglj = channel;
			stateMachine.xijee = file;
			stateMachine.httzn = -1;
			stateMachine.cklvt.sdjqz(ref stateMachine);
			return stateMachine.cklvt.upgzy;
		}

		[mcrvt(typeof(kb))]
		internal Task HandleCommand40Async(string argument, string value, bool flag)
		{
			kb stateMachine = default(kb);
			stateMachine.kedfk = jbwfi.frtvj();
			stateMachine.vbylz = this;
			stateMachine.pqoow = argument;
			stateMachine.nyiyg = value;
			stateMachine.uwpww = flag;
			stateMachine.ccqpw = -1;
			stateMachine.kedfk.cnwrp(ref stateMachine);
			return stateMachine.kedfk.knymi;
		}

		[mcrvt(typeof(kc))]
		private Task<bqvha> TransferFileReverseAsync(mqacr channel, lftsb file)
		{
			kc stateMachine = default(kc);
			stateMachine.ljqbk = oiohz<bqvha>.dxtnr();
			stateMachine.iziww = this;
			stateMachine.rsgww = channel;
			stateMachine.znhbh = file;
			stateMachine.gdybs = -1;
			stateMachine.ljqbk.sdjqz(ref stateMachine);
			return stateMachine.ljqbk.upgzy;
		}

		private string ResolvePath(string directory, string path)
		{
			// The path is normalized first, using pathFlag, and only then combined with the base
			// directory by pathResolver.
			string normalized = lcxmk.fasti(path, pathResolver, pathFlag);
			return pathResolver.yrvid(directory, normalized);
		}

		private ArraySegment<byte> GetBuffer(int size)
		{
			// The default segment has Count 0, so the first call always allocates. After that the
			// buffer only grows. A larger request replaces it, and a smaller one gets the existing
			// larger segment back, still holding whatever bytes the last use left. For example,
			// GetBuffer(65536) followed by GetBuffer(4096) returns the 65536-byte segment.
			if (buffer.Count < size)
			{
				buffer = new ArraySegment<byte>(new byte[size]);
			}
			return buffer;
		}

		private fyuzi GetReplyBuilder()
		{
			// One builder is kept per handler and handed out again on every call. A builder
			// obtained earlier must no longer be in use when this is called again. A reused
			// builder goes through ghazo before it is returned.
			if (replyBuilder == null)
			{
				replyBuilder = new fyuzi();
			}
			else
			{
				replyBuilder.ghazo();
			}
			return replyBuilder;
		}

		/// <summary>
		/// Does nothing while timeoutState.tazyn is set. A data timeout cancels only
		/// dataCancellation and leaves the control connection running. Every other kind cancels
		/// controlCancellation. The matching source must be non-null when this runs, or Cancel
		/// throws NullReferenceException.
		/// </summary>
		private void OnTimeout(lxmwi kind)
		{
			if (!timeoutState.tazyn)
			{
				if (kind == lxmwi.sttcq)
				{
					wgzvd("Data connection timed out.");
					dataCancellation.Cancel();
				}
				else
				{
					wgzvd("Control connection timed out.");
					controlCancellation.Cancel();
				}
			}
		}

		private bool ShouldReportPrimary(Exception error)
		{
			// Returns false whenever shutdown has been requested, whatever the error. With no
			// error, the vgwzt option decides alone. With an error, it reports when vgwzt is set
			// and jlqah.obdxm accepts the error, or whenever jlqah.flbkp accepts it, even with
			// vgwzt off.
			return shutdownSource.IsCancellationRequested ? false : (error == null ? reportOptions.vgwzt : ((reportOptions.vgwzt && jlqah.obdxm(error)) || jlqah.flbkp(error)));
		}

		private bool ShouldReportSecondary(Exception error)
		{
			// Same rule as ShouldReportPrimary, but driven by the qtzzd option instead of vgwzt.
			return !shutdownSource.IsCancellationRequested && (error == null ? reportOptions.qtzzd : ((reportOptions.qtzzd && jlqah.obdxm(error)) || jlqah.flbkp(error)));
		}

		private void CloseDirectory(fetxb directory, bool flag)
		{
			// A null directory is skipped. A failure while closing is passed to bnwzr instead of
			// propagating, so the caller's cleanup goes on.
			try
			{
				if (directory != null)
				{
					directory.goejr(flag);
				}
			}
			catch (Exception error)
			{
				bnwzr("An error occurred while closing directory: {0}", error, true);
			}
		}

		private void CloseFile(lftsb file, bool flag)
		{
			// Same rule for files: null is skipped and a closing error goes to bnwzr instead of
			// being thrown.
			try
			{
				if (file != null)
				{
					file.goejr(flag);
				}
			}
			catch (Exception error)
			{
				bnwzr("An error occurred while closing file: {0}", error, true);
			}
		}

		[mcrvt(typeof(kd))]
		private Task ActionAAsync()
		{
			kd stateMachine = default(kd);
			stateMachine.seukz = jbwfi.frtvj();
			stateMachine.iewpx = this;
			stateMachine.gdrue = -1;
			stateMachine.seukz.cnwrp(ref stateMachine);
			return stateMachine.seukz.knymi;
		}

		[mcrvt(typeof(ke))]
		private Task<bool> ConditionAAsync()
		{
			ke stateMachine = default(ke);
			stateMachine.englp = oiohz<bool>.dxtnr();
			stateMachine.loatj = this;
			stateMachine.ajgun = -1;
			stateMachine.englp.sdjqz(ref stateMachine);
			return stateMachine.englp.upgzy;
		}

		[mcrvt(typeof(kf))]
		private Task<bool> ConditionBAsync()
		{
			kf stateMachine = default(kf);
			stateMachine.iluqt = oiohz<bool>.dxtnr();
			stateMachine.rprhj = this;
			stateMachine.fgood = -1;
			stateMachine.iluqt.sdjqz(ref stateMachine);
			return stateMachine.iluqt.upgzy;
		}

		[mcrvt(typeof(kg))]
		private Task<bool> ConditionCAsync(bool flag)
		{
			kg stateMachine = default(kg);
			stateMachine.rhjcm = oiohz<bool>.dxtnr();
			stateMachine.zvnrr = this;
			stateMachine.xmrgh = flag;
			stateMachine.fbakj = -1;
			stateMachine.rhjcm.sdjqz(ref stateMachine);
			return stateMachine.rhjcm.upgzy;
		}

		[mcrvt(typeof(kh))]
		private Task<bool> ConditionDAsync()
		{
			kh stateMachine = default(kh);
			stateMachine.smzcj = oiohz<bool>.dxtnr();
			stateMachine.inded = this;
			stateMachine.rayjn = -1;
			stateMachine.smzcj.sdjqz(ref stateMachine);
			return stateMachine.smzcj.upgzy;
		}

		[mcrvt(typeof(ki))]
		private Task ActionBAsync(bool flag = false)
		{
			ki stateMachine = default(ki);
			stateMachine.uohsf = jbwfi.frtvj();
			stateMachine.tatik = this;
			stateMachine.rgxrq = flag;
			stateMachine.xnmqy = -1;
			stateMachine.uohsf.cnwrp(ref stateMachine);
			return stateMachine.uohsf.knymi;
		}

		[mcrvt(typeof(kj))]
		private Task ActionCAsync(bool flag)
		{
			kj stateMachine = default(kj);
			stateMachine.bkxvq = jbwfi.frtvj();
			stateMachine.dmqzx = this;
			stateMachine.dnbog = flag;
			stateMachine.drolk = -1;
			stateMachine.bkxvq.cnwrp(ref stateMachine);
			return stateMachine.bkxvq.knymi;
		}

		[mcrvt(typeof(kk))]
		private Task ActionDAsync(bool flag = false)
		{
			kk stateMachine = default(kk);
			stateMachine.ezbgq = jbwfi.frtvj();
			stateMachine.alwxp = this;
			stateMachine.grjlz = flag;
			stateMachine.auzza = -1;
			stateMachine.ezbgq.cnwrp(ref stateMachine);
			return stateMachine.ezbgq.knymi;
		}

		[mcrvt(typeof(kl))]
		private Task<mqacr> OpenDataChannelAsync()
		{
			kl stateMachine = default(kl);
			stateMachine.filom = oiohz<mqacr>.dxtnr();
			stateMachine.mggxd = this;
			stateMachine.lbvtv = -1;
			stateMachine.filom.sdjqz(ref stateMachine);
			return stateMachine.filom.upgzy;
		}

		[mcrvt(typeof(km))]
		private Task ActionEAsync(bool flag = false)
		{
			km stateMachine = default(km);
			stateMachine.eleqd = jbwfi.frtvj();
			stateMachine.tykko = this;
			stateMachine.sgojn = flag;
			stateMachine.lpboz = -1;
			stateMachine.eleqd.cnwrp(ref stateMachine);
			return stateMachine.eleqd.knymi;
		}

		private void CloseDataSocket(bool keepField = false)
		{
			// The socket is read into a local so the field can be cleared before closing. A second
			// call then finds null and returns at once.
			Socket socket = dataSocket;
			if (socket == null)
			{
				return;
			}
			// With keepField set, the field keeps pointing at the socket after it has been closed.
			if (!keepField)
			{
				dataSocket = null;
			}
			// Errors from Close are swallowed so the caller's cleanup can continue.
			try
			{
				socket.Close();
			}
			catch
			{
			}
		}

		[mcrvt(typeof(kn))]
		private Task ActionFAsync(string first, string second)
		{
			kn stateMachine = default(kn);
			stateMachine.gkblr = jbwfi.frtvj();
			stateMachine.kdtcq = this;
			stateMachine.lhiaj = first;
			stateMachine.sgsxk = second;
			stateMachine.pdxmr = -1;
			stateMachine.gkblr.cnwrp(ref stateMachine);
			return stateMachine.gkblr.knymi;
		}

		[mcrvt(typeof(ko))]
		private Task SendBuilderReplyAsync(fyuzi builder)
		{
			ko stateMachine = default(ko);
			stateMachine.rwnul = jbwfi.frtvj();
			stateMachine.ojmpx = this;
			stateMachine.yhzmh = builder;
			stateMachine.swgti = -1;
			stateMachine.rwnul.cnwrp(ref stateMachine);
			return stateMachine.rwnul.knymi;
		}

		private Task SendReplyAsync(string format, object arg0)
		{
			// Formats the reply through iynlj and then sends the resulting line. The two- and
			// three-argument overloads follow the same path.
			return SendReplyAsync(iynlj.lhuii(format, arg0));
		}

		private Task SendReplyAsync(string format, object arg0, object arg1)
		{
			return SendReplyAsync(iynlj.alhad(format, arg0, arg1));
		}

		private Task SendReplyAsync(string format, object arg0, object arg1, object arg2)
		{
			return SendReplyAsync(iynlj.hjnhy(format, arg0, arg1, arg2));
		}

		[mcrvt(typeof(kp))]
		private Task SendReplyAsync(string reply)
		{
			kp stateMachine = default(kp);
			stateMachine.qvzeg = jbwfi.frtvj();
			stateMachine.toikj = this;
			stateMachine.ouomk = reply;
			stateMachine.wfabx = -1;
			stateMachine.qvzeg.cnwrp(ref stateMachine);
			return stateMachine.qvzeg.knymi;
		}

		private Task<bool> TrySendReplyAsync(string format, object arg0)
		{
			// Formats the reply, then takes its bool result from the single-argument
			// TrySendReplyAsync.
			return TrySendReplyAsync(iynlj.lhuii(format, arg0));
		}

		[mcrvt(typeof(kq))]
		private Task<bool> TrySendReplyAsync(string reply)
		{
			kq stateMachine = default(kq);
			stateMachine.znhxa = oiohz<bool>.dxtnr();
			stateMachine.hsgnt = this;
			stateMachine.wzjlx = reply;
			stateMachine.vxlku = -1;
			stateMachine.znhxa.sdjqz(ref stateMachine);
			return stateMachine.znhxa.upgzy;
		}

		[mcrvt(typeof(kr))]
		private Task<bool> ConditionEAsync()
		{
			kr stateMachine = default(kr);
			stateMachine.vpzvg = oiohz<bool>.dxtnr();
			stateMachine.unnns = this;
			stateMachine.klohk = -1;
			stateMachine.vpzvg.sdjqz(ref stateMachine);
			return stateMachine.vpzvg.upgzy;
		}

		/// <summary>
		/// 125 is sent only when jlqah.mhzjo accepts dataState.eqvqm and its Result has a non-null
		/// hafgv. Otherwise 150 is sent. Because the condition short-circuits, Result is read only
		/// after mhzjo has returned true. Either reply goes through TrySendReplyAsync, so the
		/// outcome comes back as a bool.
		/// </summary>
		private Task<bool> SendOpeningDataReplyAsync()
		{
			return !jlqah.mhzjo(dataState.eqvqm) || dataState.eqvqm.Result.hafgv == null
				? TrySendReplyAsync("150 Opening '{0}' data connection.", jlqah.dvbdc(dataState.kiffl))
				: TrySendReplyAsync("125 Data connection already open; starting '{0}' transfer.", jlqah.dvbdc(dataState.kiffl));
		}

		[mcrvt(typeof(ks))]
		private Task<Socket> GetDataSocketAsync(CancellationToken cancellationToken)
		{
			ks stateMachine = default(ks);
			stateMachine.qbwrh = oiohz<Socket>.dxtnr();
			stateMachine.holha = this;
			// The token is stored in the machine so the wait for the data socket can be cancelled.
			stateMachine.ltiom = cancellationToken;
			stateMachine.llmdw = -1;
			stateMachine.qbwrh.sdjqz(ref stateMachine);
			return stateMachine.qbwrh.upgzy;
		}

		/// <summary>
		/// Closes the socket only when the task has already finished. A pending task is left alone.
		/// If the task faulted or was canceled, reading Result throws and the empty catch absorbs
		/// it. The method always returns null.
		/// </summary>
		private static object CloseCompletedSocket(Task<Socket> socketTask)
		{
			if (socketTask.IsCompleted)
			{
				try
				{
					socketTask.Result.Close();
				}
				catch
				{
				}
			}
			return null;
		}
	}
}
