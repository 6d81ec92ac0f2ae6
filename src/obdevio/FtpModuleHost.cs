/*
 * Hosts the one FtpModule that a Rebex Server may carry and turns accepted sockets into FTP
 * sessions. OnAccepted screens each connection: it requires an IP endpoint, asks the server
 * whether to accept, and requires a certificate for implicit TLS. It then creates a
 * FtpSessionHandler with its ServerSession and records the pair under a new id in a dictionary.
 * The dictionary is guarded by syncRoot, and OnSessionClosed removes each entry once. The
 * remaining members let sessions authenticate users, create user contexts and file systems, and
 * let the server list or close the sessions that are still open.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;
using Rebex.Net.Servers.Core;
using Rebex.Security.Certificates;

namespace obdevio
{
    internal class FtpModuleHost : ServerModuleHost
    {
        /// <summary>
        /// This field is static, so ids come from one counter shared by every host in the process.
        /// Interlocked.Increment makes them unique across threads.
        /// </summary>
        private static int lastSessionId;
        private readonly Server server;
        private readonly Type serverType;
        private readonly FtpModule ftpModule;
        private readonly SslMode sslMode;
        private readonly object syncRoot;
        private readonly Dictionary<int, ServerSession> sessions;
        private bool moduleBound;
        private FileServerSettings settings;

        public FileServerSettings Settings
        {
            get => this.settings;
            private set => this.settings = value;
        }

        public FtpModuleHost(Server server, FtpModule module, SslMode mode)
          : base(server)
        {
            this.syncRoot = new object();
            this.server = server;
            this.ftpModule = module;
            this.sslMode = mode;
            this.serverType = server.GetType();
            this.sessions = new Dictionary<int, ServerSession>();
            this.Settings = (FileServerSettings)server.Settings;
        }

        protected internal override void Add(ServerModule module)
        {
            // Only one FtpModule can be bound. A second Add of any FTP module throws, even though
            // the first check passes.
            if (!(module is FtpModule))
                throw new NotSupportedException("The " + module.Name + " module cannot be hosted as an FTP subsystem.");
            if (this.moduleBound)
                throw new NotSupportedException("Module of same kind is already bound.");
            this.moduleBound = true;
            base.Add(module);
        }

        protected internal override void OnAccepted(Socket socket)
        {
            int sessionId = -1;
            EndPoint remoteEndPoint;
            FtpSessionHandler connection;
            ServerSession session;
            try
            {
                remoteEndPoint = socket.RemoteEndPoint;
                this.server.jmxkl(LogLevel.Debug, "Accepted FTP connection from {0}.", remoteEndPoint);
                // Connections without an IP endpoint are closed at once with no reply.
                if (!(remoteEndPoint is IPEndPoint))
                {
                    this.server.jmxkl(LogLevel.Debug, "Rejecting FTP connection from {0} (no IP endpoint).", remoteEndPoint);
                    socket.Close();
                    return;
                }
                object context;
                string message;
                // When the server declines the connection with a message, the client gets a 421
                // reply with that text before the socket closes. With no message, the socket is
                // just closed. For an accepted connection, the message is passed to the session
                // handler.
                if (!this.server.azwzv(remoteEndPoint, socket.LocalEndPoint, out context, out message))
                {
                    if (string.IsNullOrEmpty(message))
                    {
                        this.server.jmxkl(LogLevel.Debug, "Rejecting FTP connection from {0}.", remoteEndPoint);
                        socket.Close();
                    }
                    else
                    {
                        // Line breaks in the reason are flattened to spaces so the log entry stays
                        // on one line.
                        if (this.server.LogWriter != null && pixba.asrmn(this.server.LogWriter, LogLevel.Debug))
                            this.server.gljvn(LogLevel.Debug, "Rejecting FTP connection from {0} ({1}).", remoteEndPoint, message.Replace("\r\n", " ").Replace("\n", " "));
                        // The socket closes in the continuation whether or not the send succeeded.
                        // OnAccepted returns without waiting for it.
                        socket.SendAllAsync(FtpUtil.EncodeResponse("421", message, this.Settings.FtpEncoding)).ContinueWith(
                        task => socket.Close());
                    }
                    return;
                }
                List<CertificateChain> certificateChainList = new List<CertificateChain>();
                // Keys without a certificate chain are skipped. Only keys that carry a chain are
                // handed to the session.
                foreach (SshPrivateKey key in this.server.Keys)
                {
                    CertificateChain certificateChain = key.GetCertificateChain();
                    if (certificateChain != null)
                        certificateChainList.Add(certificateChain);
                }
                // Implicit TLS starts the handshake straight away, so a server with no certificate
                // can't serve the connection and it's refused.
                if (this.sslMode == SslMode.Implicit && certificateChainList.Count == 0)
                {
                    this.server.jmxkl(LogLevel.Error, "Rejecting FTP connection from {0} (no server certificate).", remoteEndPoint);
                    socket.Close();
                    return;
                }
                sessionId = Interlocked.Increment(ref FtpModuleHost.lastSessionId);
                connection = new FtpSessionHandler(this, sessionId, socket, this.sslMode, certificateChainList.ToArray(), message);
                session = new ServerSession(connection);
                connection.BindSession(session);
                // The session is registered before Start, so a close raised during or right after
                // start finds its entry.
                lock (this.syncRoot)
                    this.sessions.Add(sessionId, session);
            }
            catch (Exception ex)
            {
                // sessionId is still -1 if the failure came before the id was taken; Remove on a
                // missing key does nothing.
                this.server.jmxkl(LogLevel.Info, "Error while initializing session: {0}", ex);
                lock (this.syncRoot)
                    this.sessions.Remove(sessionId);
                return;
            }
            try
            {
                this.server.zlkzm(LogLevel.Info, this.serverType, sessionId, "Started on connection from {0}.", remoteEndPoint);
                connection.LogWriter = this.server.LogWriter;
                // The Closed handler is attached before Start so that an early close still removes
                // the session and is reported.
                connection.Closed += this.OnSessionClosed;
                connection.Start();
            }
            catch (Exception ex)
            {
                // If start-up fails, the entry is removed and the error is reported through the
                // server for this session.
                lock (this.syncRoot)
                    this.sessions.Remove(sessionId);
                this.server.uqojr(session, this.serverType, ex);
            }
        }

        private void OnSessionClosed(object sender, vplae<Exception> e)
        {
            FtpSessionHandler connection = (FtpSessionHandler)sender;
            lock (this.syncRoot)
            {
                // Remove returns false when the entry is already gone. This stops a second Closed
                // event, or a session removed after a failed start, from being reported or closed
                // twice.
                if (!this.sessions.Remove(connection.Id))
                    return;
            }
            ServerSession session = (ServerSession)connection.Session;
            if (e.qznlz != null)
                this.server.uqojr(session, this.serverType, e.qznlz);
            this.server.zlkzm(LogLevel.Info, this.serverType, connection.Id, "Closed connection from {0}.", session.ClientEndPoint);
            this.server.ekdjr(session);
        }

        /// <summary>
        /// The user name is accepted if the server resolved a user, or if password authentication
        /// is among the allowed methods. In that second case the password step can still go ahead
        /// even though no user was resolved here.
        /// </summary>
        internal bool AcceptUser(ServerSession session, string userName, out ServerUser user, out string message)
        {
            SshAuthenticationMethod authMethod;
            AuthenticationMethods authenticationMethods = this.server.lliki(session, userName, out user, out authMethod, out message);
            return user != null || authenticationMethods.HasFlag(AuthenticationMethods.Password);
        }

        internal ServerUser Authenticate(ServerSession session, string userName, string password, out string message)
        {
            bool partial = false;
            ServerUser serverUser = this.server.usvnh(session, userName, password, null, ref partial, out message);
            // A partial success, which needs a further step, counts as failure because FTP offers
            // only a single password exchange.
            if (serverUser != null & partial)
            {
                this.server.zlkzm(LogLevel.Info, this.serverType, session.Id, "Partial authentication not supported for FTP.", userName);
                serverUser = null;
            }
            if (serverUser != null)
                this.server.zlkzm(LogLevel.Info, this.serverType, session.Id, "Authentication for '{0}' succeeded.", userName);
            else
                this.server.zlkzm(LogLevel.Info, this.serverType, session.Id, "Authentication for '{0}' failed.", userName);
            return serverUser;
        }

        internal aowlt CreateUserContext(ServerSession session, ServerUser user) => new dzqdr(this.server, this.ftpModule, this, session, user);

        /// <summary>
        /// A real file system is built only when both the user is a FileServerUser and the server
        /// is a FileServer. Otherwise an instance of pjpir is returned.
        /// </summary>
        internal uxsfh GetFileSystem(ServerSession session, ServerUser user, aowlt sessionContext) => user is FileServerUser fileServerUser && this.server is FileServer fileServer ? fileServerUser.sgsrk(fileServer, session, sessionContext) : (uxsfh)new pjpir();

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate without holding it while
        /// sessions open or close.
        /// </summary>
        internal override IEnumerable<ServerSession> GetSessions()
        {
            lock (this.syncRoot)
            {
                ServerSession[] serverSessionArray = new ServerSession[this.sessions.Count];
                this.sessions.Values.CopyTo(serverSessionArray, 0);
                return serverSessionArray;
            }
        }

        /// <summary>
        /// Closing a session can remove it from the dictionary through OnSessionClosed. Iterating
        /// the snapshot keeps that from disturbing the loop.
        /// </summary>
        internal override void CloseAllSessions()
        {
            foreach (ServerSession session in this.GetSessions())
                session.Close();
        }
    }
}
