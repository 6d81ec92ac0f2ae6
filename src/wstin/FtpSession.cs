using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;

namespace wstin
{
	internal partial class FtpSession : bphfd, IDisposable, fffhi, vdacx
	{
		private readonly fyuzi gyfzy = new fyuzi();

		/// <summary>
		/// Prebuilt replies shared by all sessions, so common failure answers are not rebuilt per
		/// command. The abort reply holds two lines, 426 then 226, sent together.
		/// </summary>
		static FtpSession()
		{
			fyuzi cannotOpen = new fyuzi();
			cannotOpen.dwysp(qdlfr);
			jmpxi = cannotOpen;
			fyuzi openTimedOut = new fyuzi();
			openTimedOut.dwysp(rlpvv);
			avztw = openTimedOut;
			fyuzi secureTimedOut = new fyuzi();
			secureTimedOut.dwysp(hgzte);
			izbyh = secureTimedOut;
			fyuzi cannotSecure = new fyuzi();
			cannotSecure.dwysp(lgtvb);
			nflzx = cannotSecure;
			fyuzi resumptionRequired = new fyuzi();
			resumptionRequired.dwysp(gaxpd);
			sjmae = resumptionRequired;
			fyuzi transferAborted = new fyuzi();
			transferAborted.dwysp("426 Transfer aborted.");
			transferAborted.dwysp("226 'ABOR' OK.");
			pmaea = transferAborted;
		}

		public FtpSession(eibil server, int sessionId, Socket socket, SslMode sslMode, Rebex.Security.Certificates.CertificateChain[] certificates, string serverName)
		{
			this.stbdw = server;
			this.xlhzb = sessionId;
			this.fffyi = sslMode;
			this.qymfb = certificates;
			this.zymyp = server.ahvhw;
			this.xeesy = serverName;
			this.nfelq = this.zymyp.AcceptWindowsPaths;
			this.iuaaa = new btdmz();
			this.ndqfp = new myaob(krzml.kdedu, sessionId, (ILogWriter)null);
			this.vlqht = new gugcr();
			this.wxhze = new dtrmg();
			this.xpvvv = DateTime.UtcNow;
			this.aoxpg = "/";
			// Three-level cancellation chain: cancelling the outer source cancels the middle one,
			// which cancels the per-connection one, but cancelling an inner source never reaches
			// the outer ones.
			this.ecelu = new CancellationTokenSource();
			this.ioipo = CancellationTokenSource.CreateLinkedTokenSource(this.ecelu.Token);
			this.aeosd = CancellationTokenSource.CreateLinkedTokenSource(this.ioipo.Token);
			this.iwmay = new sbbcq(this.hpoaj, this.zymyp.FtpMaxIdleMilliseconds, this.zymyp.FtpDataTransferMaxIdleMilliseconds, this.qfvxs);
			// Implicit mode always uses TLS with control protection required; explicit mode uses
			// TLS only when configured control protection is not disabled; None disables both
			// control and data protection.
			bool useTls = false;
			switch (this.fffyi)
			{
			case SslMode.None:
				this.sakrm = Rebex.Net.Servers.FtpProtection.Disabled;
				this.yjlup = Rebex.Net.Servers.FtpProtection.Disabled;
				break;
			case SslMode.Implicit:
				this.sakrm = Rebex.Net.Servers.FtpProtection.Required;
				this.yjlup = this.zymyp.FtpDataProtection;
				useTls = true;
				break;
			case SslMode.Explicit:
				this.sakrm = this.zymyp.FtpControlProtection;
				this.yjlup = this.zymyp.FtpDataProtection;
				useTls = this.sakrm != Rebex.Net.Servers.FtpProtection.Disabled;
				break;
			}
			if (useTls)
			{
				this.nvdiu = this.zymyp.TlsParameters;
				// The configured parameters are cloned before being changed, so the server-side
				// settings below never alter the shared server configuration.
				this.nvdiu = (this.nvdiu == null) ? new TlsParameters() : this.nvdiu.Clone();
				this.nvdiu.Entity = TlsConnectionEnd.Server;
				this.nvdiu.SessionCacheSize = 0;
				this.nvdiu.wjhzf = true;
				// Only set for TLS 1.3 or higher.
				if (this.nvdiu.Version >= TlsVersion.TLS13)
				{
					this.nvdiu.TicketSettings = new jibji(100, 50, 3600);
				}
			}
			// The control channel is built after TLS parameters are settled; when TLS is not used
			// these parameters stay unset.
			this.bcvdd = new mqacr(socket, useTls, false, this.zymyp, this.nvdiu, this.iwmay, this.ndqfp, this.ioipo.Token);
			this.rryph = new bpmer(this.bcvdd, this.zymyp.FtpEncoding, this.zymyp.FtpHidePassword);
			this.fyqda = new odlru(this.bcvdd, this.zymyp.FtpEncoding);
			// The log name uses the remote endpoint of the control connection, so it must follow
			// creation of that connection.
			this.dunsx = iynlj.lhuii("FTP({0})", this.bcvdd.hoxab);
		}

		/// <summary>
		/// The same session object is stored in two fields, one of which backs the public property.
		/// </summary>
		internal void vngoc(ServerSession session)
		{
			this.dyydj = session;
			this.ydwdp = session;
		}

		/// <summary>
		/// Only two connect types are handled; any other value throws a session exception instead
		/// of returning a task.
		/// </summary>
		private Task<tqifm> eglfn(fbgdd connectType, bool protect, IPEndPoint endPoint = null)
		{
			CancellationToken token = this.ekmok();
			if (connectType == fbgdd.buzvg)
			{
				return this.hoefr(protect, token);
			}
			if (connectType == fbgdd.lhzrk)
			{
				return this.adwhn(endPoint, protect, token);
			}
			throw FtpSession.hswqm("Unexpected connect type.", new object[0]);
		}

		/// <summary>
		/// True for errors treated as expected connection failures: session, TLS, socket, timeout
		/// and cancellation errors, plus one internal type.
		/// </summary>
		private bool npwxt(Exception error)
		{
			return error is Rebex.Net.Servers.Ftp.FtpSessionException || error is yallo || error is TlsException || error is SocketException || error is TimeoutException || jlqah.obdxm(error);
		}

		/// <summary>
		/// Returns a token for a new data connection. Once the current linked source has been
		/// canceled it is replaced, so a past abort does not cancel later connections; cancelling
		/// the session source still reaches every new token through the middle source.
		/// </summary>
		private CancellationToken ekmok()
		{
			if (this.aeosd.IsCancellationRequested)
			{
				this.aeosd.Dispose();
				this.aeosd = CancellationTokenSource.CreateLinkedTokenSource(this.ioipo.Token);
			}
			return this.aeosd.Token;
		}

		/// <summary>
		/// Clears the REST offset and ends the transfer timing, so the data timeout stops and the
		/// idle timeout applies again.
		/// </summary>
		private void zopgn()
		{
			this.wxhze.oxxju = 0L;
			this.iwmay.zxufd();
		}

		private static Rebex.Net.Servers.Ftp.FtpSessionException hswqm(string format, params object[] args)
		{
			return new Rebex.Net.Servers.Ftp.FtpSessionException(iynlj.iokdl(format, args), false);
		}

		/// <summary>
		/// A timeout is logged as "Timed out." only when the caller asks for it; a cancellation is
		/// always logged as "Canceled."; anything else is logged with details at the given level.
		/// </summary>
		private void mrffv(Exception error, string operation, LogLevel level = LogLevel.Info, bool reportTimeout = false)
		{
			if (reportTimeout && vmrdi(error))
			{
				this.pflbh(operation + " Timed out.");
				return;
			}
			if (jlqah.obdxm(error))
			{
				this.pflbh(operation + " Canceled.");
				return;
			}
			this.afhev(level, operation + " Failed: {0}", error, true);
		}

		/// <summary>
		/// Starts the session only once. A second call throws, with a message that tells a closed
		/// session apart from one already started.
		/// </summary>
		public void qgyhl()
		{
			if (!this.ouqun(Rebex.Net.Servers.Ftp.FtpState.Starting))
			{
				if (this.iuaaa.tazyn)
				{
					throw new InvalidOperationException("Session was already closed.");
				}
				throw new InvalidOperationException("Session was already started.");
			}
			else
			{
				TaskCompletionSource<object> taskCompletionSource = new TaskCompletionSource<object>();
				// The completion task is stored before the run loop starts, so other code can wait
				// on it even if the loop ends at once.
				this.wodev = taskCompletionSource.Task;
				brumx.flurz(this.ftllg(taskCompletionSource));
			}
		}

		/// <summary>
		/// Closing runs on a separate task; Dispose does not wait for it to finish.
		/// </summary>
		public void Dispose()
		{
			brumx.flurz(this.mjrgk(true));
		}

		private bool ouqun(Rebex.Net.Servers.Ftp.FtpState state)
		{
			return this.iuaaa.htdij(state);
		}

		public int iuvrk
		{
			get
			{
				return this.xlhzb;
			}
		}

		public object ydwdp
		{
			get
			{
				return this.qjett;
			}
			set
			{
				this.qjett = value;
			}
		}

		object bphfd.dauuo
		{
			get
			{
				return this.vlqht.wplbq;
			}
		}

		public EndPoint joacz
		{
			get
			{
				return this.bcvdd.vlydo;
			}
		}

		public EndPoint bbsco
		{
			get
			{
				return this.bcvdd.hoxab;
			}
		}

		public string dunsx
		{
			get
			{
				return this.mscps;
			}
			set
			{
				this.mscps = value;
			}
		}

		public ILogWriter viqrc
		{
			get
			{
				return this.ndqfp.fokzg;
			}
			set
			{
				this.ndqfp.fokzg = value;
			}
		}

		xyfar bphfd.agpao
		{
			get
			{
				return jlqah.cbbdg(this.iuaaa);
			}
		}

		DateTime bphfd.wftzb
		{
			get
			{
				return this.xpvvv;
			}
		}

		DateTime bphfd.kwebp
		{
			get
			{
				return this.iwmay.ikamw;
			}
		}

		/// <summary>
		/// A control session reports itself as its only channel.
		/// </summary>
		fffhi[] bphfd.wiayn()
		{
			return new FtpSession[]
			{
				this
			};
		}

		void bphfd.xkjja()
		{
			this.Dispose();
		}

		/// <summary>
		/// Handlers are added and removed with a compare-and-swap loop, so concurrent subscribers
		/// never lose each other's changes without a lock.
		/// </summary>
		public event EventHandler<ztthi<Exception>> uzwip
		{
			add
			{
				EventHandler<ztthi<Exception>> eventHandler = this.qidrr;
				EventHandler<ztthi<Exception>> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<ztthi<Exception>> value2 = (EventHandler<ztthi<Exception>>)Delegate.Combine(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<ztthi<Exception>>>(ref this.qidrr, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler<ztthi<Exception>> eventHandler = this.qidrr;
				EventHandler<ztthi<Exception>> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<ztthi<Exception>> value2 = (EventHandler<ztthi<Exception>>)Delegate.Remove(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<ztthi<Exception>>>(ref this.qidrr, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		private void tesnx(Exception error)
		{
			// The handler list is copied into a local first, so a concurrent removal between the
			// null check and the call cannot cause a null reference.
			EventHandler<ztthi<Exception>> eventHandler = this.qidrr;
			if (eventHandler == null)
			{
				return;
			}
			eventHandler(this, new ztthi<Exception>(error));
		}

		string fffhi.jrxxe
		{
			get
			{
				return "FTP";
			}
		}

		DateTime fffhi.wszbf
		{
			get
			{
				return this.xpvvv;
			}
		}

		long fffhi.cxnwc
		{
			get
			{
				return this.bcvdd.uctyr;
			}
		}

		long fffhi.sotpa
		{
			get
			{
				return this.bcvdd.xrokt;
			}
		}

		/// <summary>
		/// Always null for this session type.
		/// </summary>
		xwrwn fffhi.dtznp
		{
			get
			{
				return null;
			}
		}

		bool vdacx.kkzrl
		{
			get
			{
				return this.iuaaa.lgwgj == Rebex.Net.Servers.Ftp.FtpState.Closing;
			}
		}

		int vdacx.wrtri
		{
			get
			{
				return this.xlhzb;
			}
		}

		/// <summary>
		/// This session supports none of the stream operations of this interface; each one throws.
		/// </summary>
		int vdacx.ncpam(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		int vdacx.mbjjv(int timeout, byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		void vdacx.blyln()
		{
			throw new NotSupportedException();
		}

		void vdacx.fzobu(int? value)
		{
			throw new NotSupportedException();
		}

		void vdacx.rbhqa()
		{
			throw new NotSupportedException();
		}

		internal void pflbh(string message)
		{
			jlqah.ypgek(this.ndqfp, message);
		}

		internal void jbnzt(string format, object arg0)
		{
			jlqah.yieek(this.ndqfp, format, arg0);
		}

		internal void qfyvc(string format, object arg0, object arg1)
		{
			jlqah.ncwqu(this.ndqfp, format, arg0, arg1);
		}

		internal void wgzvd(string message)
		{
			jlqah.mbeac(this.ndqfp, message);
		}

		internal void ijyyv(string format, object arg0)
		{
			jlqah.rfgnx(this.ndqfp, format, arg0);
		}

		internal void vdjts(string format, object arg0, object arg1)
		{
			jlqah.dyvnr(this.ndqfp, format, arg0, arg1);
		}

		internal void bnwzr(string message, Exception error, bool detailed = true)
		{
			this.afhev(LogLevel.Info, message, error, detailed);
		}

		internal void xwuax(string message)
		{
			jlqah.eiunm(this.ndqfp, message);
		}

		internal void ieknr(string format, object arg0)
		{
			jlqah.zbiwy(this.ndqfp, format, arg0);
		}

		internal void afhev(LogLevel level, string message, Exception error, bool detailed = true)
		{
			jlqah.bybny(this.ndqfp, level, message, error, detailed);
		}

		private void qfvxs(string message, Exception error)
		{
			this.bnwzr(message, error, true);
		}

		private struct FeatStateMachine : iddvb
		{
			void iddvb.zmets()
			{
				int state = this.guixa;
				FtpSession session = this.aonya;
				try
				{
					qwjyg awaiter;
					if (state != 0)
					{
						session.gyfzy.ghazo();
						session.gyfzy.dwysp("211-Supported extensions:");
						session.gyfzy.dwysp(" AUTH TLS;SSL;");
						session.gyfzy.dwysp(" CDUP");
						session.gyfzy.dwysp(" CLNT");
						session.gyfzy.dwysp(" CSID");
						session.gyfzy.dwysp(" EPSV");
						session.gyfzy.dwysp(" EPRT");
						session.gyfzy.dwysp(" MDTM");
						session.gyfzy.dwysp(" MFMT");
						// The MLST line is built from the current list of facts, so it changes
						// when that list changes.
						session.gyfzy.nnjjb(" MLST {0}", iuyzx.grpam(session.wxhze.whlya));
						session.gyfzy.dwysp(" PASV");
						session.gyfzy.dwysp(" PBSZ");
						session.gyfzy.dwysp(" PORT");
						session.gyfzy.dwysp(" PROT C;P;");
						session.gyfzy.dwysp(" REST STREAM");
						session.gyfzy.dwysp(" SIZE");
						session.gyfzy.dwysp(" TVFS");
						session.gyfzy.dwysp(" UTF8");
						session.gyfzy.dwysp("211 End.");
						awaiter = brumx.hcsrp(session.lzgca(session.gyfzy), false).zdpmc();
						if (!awaiter.cxqrl)
						{
							this.guixa = 0;
							this.pendingAwaiter = awaiter;
							this.vhoai.acqnx<qwjyg, FtpSession.FeatStateMachine>(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(qwjyg);
						this.guixa = -1;
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					this.guixa = -2;
					this.vhoai.pnvgz(ex);
					return;
				}
				this.guixa = -2;
				this.vhoai.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb p0)
			{
				this.vhoai.svdng(p0);
			}

			public int guixa;

			public jbwfi vhoai;

			public FtpSession aonya;

			private qwjyg pendingAwaiter;
		}

		private struct UnknownCommandStateMachine : iddvb
		{
			void iddvb.zmets()
			{
				int state = this.sfuis;
				FtpSession session = this.wlruv;
				try
				{
					qwjyg awaiter;
					if (state != 0)
					{
						awaiter = brumx.hcsrp(session.xzksm("500 Command '{0}' not understood.", this.guygt), false).zdpmc();
						if (!awaiter.cxqrl)
						{
							this.sfuis = 0;
							this.pendingAwaiter = awaiter;
							this.igvze.acqnx<qwjyg, FtpSession.UnknownCommandStateMachine>(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(qwjyg);
						this.sfuis = -1;
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					this.sfuis = -2;
					this.igvze.pnvgz(ex);
					return;
				}
				this.sfuis = -2;
				this.igvze.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb p0)
			{
				this.igvze.svdng(p0);
			}

			public int sfuis;

			public jbwfi igvze;

			public FtpSession wlruv;

			public string guygt;

			private qwjyg pendingAwaiter;
		}

		private struct NoopStateMachine : iddvb
		{
			void iddvb.zmets()
			{
				int state = this.qioix;
				FtpSession session = this.vqrsi;
				try
				{
					qwjyg awaiter;
					if (state != 0)
					{
						awaiter = brumx.hcsrp(session.jtmhu("200 NOOP OK."), false).zdpmc();
						if (!awaiter.cxqrl)
						{
							this.qioix = 0;
							this.pendingAwaiter = awaiter;
							this.duria.acqnx<qwjyg, FtpSession.NoopStateMachine>(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(qwjyg);
						this.qioix = -1;
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					this.qioix = -2;
					this.duria.pnvgz(ex);
					return;
				}
				this.qioix = -2;
				this.duria.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb p0)
			{
				this.duria.svdng(p0);
			}

			public int qioix;

			public jbwfi duria;

			public FtpSession vqrsi;

			private qwjyg pendingAwaiter;
		}

		private struct QuitStateMachine : iddvb
		{
			void iddvb.zmets()
			{
				int state = this.sinqf;
				FtpSession session = this.tssfx;
				try
				{
					if (state == 1)
					{
						qwjyg resumed = this.pendingAwaiter;
						this.pendingAwaiter = default(qwjyg);
						this.sinqf = -1;
						resumed.dykzz();
					}
					else
					{
						bool proceed = true;
						if (state == 0)
						{
							fznqr<bool> resumedCheck = this.pendingCheck;
							this.pendingCheck = default(fznqr<bool>);
							this.sinqf = -1;
							proceed = resumedCheck.dczig();
						}
						else if (session.wxhze.ustic != null)
						{
							fznqr<bool> checkAwaiter = brumx.qkqeb<bool>(session.jtrro(), false).bcmfr();
							if (!checkAwaiter.wdcgj)
							{
								this.sinqf = 0;
								this.pendingCheck = checkAwaiter;
								this.ypaho.acqnx<fznqr<bool>, FtpSession.QuitStateMachine>(ref checkAwaiter, ref this);
								return;
							}
							proceed = checkAwaiter.dczig();
						}
						if (proceed)
						{
							qwjyg awaiter = brumx.hcsrp(session.jtmhu("221 Closing session."), false).zdpmc();
							if (!awaiter.cxqrl)
							{
								this.sinqf = 1;
								this.pendingAwaiter = awaiter;
								this.ypaho.acqnx<qwjyg, FtpSession.QuitStateMachine>(ref awaiter, ref this);
								return;
							}
							awaiter.dykzz();
						}
					}
				}
				catch (Exception ex)
				{
					this.sinqf = -2;
					this.ypaho.pnvgz(ex);
					return;
				}
				this.sinqf = -2;
				this.ypaho.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb p0)
			{
				this.ypaho.svdng(p0);
			}

			public int sinqf;

			public jbwfi ypaho;

			public FtpSession tssfx;

			private fznqr<bool> pendingCheck;

			private qwjyg pendingAwaiter;
		}

		private struct AborStateMachine : iddvb
		{
			void iddvb.zmets()
			{
				int state = this.msbmo;
				FtpSession session = this.mhhfv;
				try
				{
					qwjyg closeAwaiter;
					// State 6 means the close step was pending; resuming there skips the abort
					// loop entirely.
					if (state == 6)
					{
						closeAwaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(qwjyg);
						this.msbmo = -1;
					}
					else
					{
						// A state outside 0 to 6 means a fresh start, so any exception left from
						// an earlier pass is cleared.
						if (state < 0 || state > 5)
						{
							this.caughtException = null;
						}
						try
						{
							int step;
							if (state >= 0 && state <= 5)
							{
								qwjyg resumed = this.pendingAwaiter;
								this.pendingAwaiter = default(qwjyg);
								this.msbmo = -1;
								resumed.dykzz();
								step = this.NextAbortStep(state);
							}
							else if (session.wxhze.ustic != null || session.wxhze.eqvqm != null)
							{
								// Recorded before the first await, because the abort steps may
								// clear the transfer field and the final reply must still reflect
								// whether a transfer was running.
								this.transferActive = (session.wxhze.ustic != null);
								session.pflbh("Aborting data connection.");
								step = 0;
							}
							else
							{
								// With no transfer and no data connection, only the reply "226
								// Nothing to abort." is sent.
								step = 5;
							}
							while (step >= 0)
							{
								qwjyg awaiter = this.StartAbortStep(session, step);
								if (!awaiter.cxqrl)
								{
									this.msbmo = step;
									this.pendingAwaiter = awaiter;
									this.iwcyg.acqnx<qwjyg, FtpSession.AborStateMachine>(ref awaiter, ref this);
									return;
								}
								awaiter.dykzz();
								step = this.NextAbortStep(step);
							}
						}
						catch (Exception ex)
						{
							this.caughtException = ex;
						}
						// This close step runs whether or not the abort steps succeeded; it sits
						// outside the inner try so it is never skipped.
						closeAwaiter = brumx.hcsrp(session.myqsi(), false).zdpmc();
						if (!closeAwaiter.cxqrl)
						{
							this.msbmo = 6;
							this.pendingAwaiter = closeAwaiter;
							this.iwcyg.acqnx<qwjyg, FtpSession.AborStateMachine>(ref closeAwaiter, ref this);
							return;
						}
					}
					closeAwaiter.dykzz();
					Exception caught = this.caughtException;
					// The exception from the abort steps is held and rethrown only after the close
					// step finishes, so a failing abort still closes the data connection before
					// the error reaches the caller.
					if (caught != null)
					{
						throw caught;
					}
					this.caughtException = null;
				}
				catch (Exception ex2)
				{
					this.msbmo = -2;
					this.iwcyg.pnvgz(ex2);
					return;
				}
				this.msbmo = -2;
				this.iwcyg.ezsuh();
			}

			private qwjyg StartAbortStep(FtpSession session, int step)
			{
				switch (step)
				{
				case 0:
					return brumx.hcsrp(session.jsxml(false), false).zdpmc();
				case 1:
					return brumx.hcsrp(session.yjnwt(false), false).zdpmc();
				case 2:
					return brumx.hcsrp(session.dsgeo(false), false).zdpmc();
				case 3:
					// Sends the shared two-line reply built in the static constructor: 426 for the
					// interrupted transfer, then 226 for the abort itself.
					return brumx.hcsrp(session.lzgca(FtpSession.pmaea), false).zdpmc();
				case 4:
					return brumx.hcsrp(session.jtmhu("226 ABOR OK."), false).zdpmc();
				default:
					return brumx.hcsrp(session.jtmhu("226 Nothing to abort."), false).zdpmc();
				}
			}

			/// <summary>
			/// Abort order is 0, 1, 2, then 3 if a transfer was running or 4 if only a data
			/// connection was open; 3, 4 and 5 are final. Steps 0 to 2 each pass false to their
			/// callee.
			/// </summary>
			private int NextAbortStep(int step)
			{
				switch (step)
				{
				case 0:
					return 1;
				case 1:
					return 2;
				case 2:
					return this.transferActive ? 3 : 4;
				default:
					return -1;
				}
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb p0)
			{
				this.iwcyg.svdng(p0);
			}

			public int msbmo;

			public jbwfi iwcyg;

			public FtpSession mhhfv;

			private Exception caughtException;

			private bool transferActive;

			private qwjyg pendingAwaiter;
		}

		private struct HelpStateMachine : iddvb
		{
			void iddvb.zmets()
			{
				int state = this.diuoz;
				FtpSession session = this.hrlzt;
				try
				{
					qwjyg awaiter;
					if (state != 0)
					{
						session.gyfzy.ghazo();
						// With no argument, every known command is listed with its name padded to
						// four characters; with an argument, only that command is described, or
						// 502 is sent when it is not known.
						if (iynlj.eazjd(this.jjcki))
						{
							session.gyfzy.dwysp("214-Supported commands:");
							Dictionary<string, hlxgl>.Enumerator enumerator = ivzsw.aupjd.GetEnumerator();
							try
							{
								while (enumerator.MoveNext())
								{
									KeyValuePair<string, hlxgl> keyValuePair = enumerator.Current;
									session.gyfzy.dwysp(iynlj.alhad(" {0} - {1}", keyValuePair.Key.PadRight(4), keyValuePair.Value.cwiuq));
								}
							}
							finally
							{
								// The enumerator is disposed only on the first pass, since the
								// list is built before any await.
								if (state < 0)
								{
									enumerator.Dispose();
								}
							}
							session.gyfzy.dwysp("214 End.");
						}
						else
						{
							bbqsl command = new bbqsl(this.jjcki.Trim(), false);
							if (!command.zuhwo)
							{
								session.gyfzy.uadjf("214 '{0}' - {1}", command.okuae, command.hdbzm);
							}
							else
							{
								session.gyfzy.nnjjb("502 Command '{0}' not implemented.", command.okuae);
							}
						}
						awaiter = brumx.hcsrp(session.lzgca(session.gyfzy), false).zdpmc();
						if (!awaiter.cxqrl)
						{
							this.diuoz = 0;
							this.pendingAwaiter = awaiter;
							this.lhdxc.acqnx<qwjyg, FtpSession.HelpStateMachine>(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(qwjyg);
						this.diuoz = -1;
					}
					awaiter.dykzz();
				}
				catch (Exception ex)
				{
					this.diuoz = -2;
					this.lhdxc.pnvgz(ex);
					return;
				}
				this.diuoz = -2;
				this.lhdxc.ezsuh();
			}

			[DebuggerHidden]
			void iddvb.yftsd(iddvb p0)
			{
				this.lhdxc.svdng(p0);
			}

			public int diuoz;

			public jbwfi lhdxc;

			public FtpSession hrlzt;

			public string jjcki;

			private qwjyg pendingAwaiter;
		}
	}
}
