/*
 * Hosts one FtpModule on a server. Each accepted socket is checked against the server's admission
 * rules and the available certificates, then wrapped in an FtpSession and a ServerSession that are
 * tracked by a numeric id. The sessions dictionary, guarded by syncRoot, is filled in OnAccepted.
 * Entries are removed by OnSessionClosed when a connection raises Closed, or by OnAccepted itself
 * when startup fails, and whichever removes an entry first does the closing bookkeeping. Sessions
 * call back into the host for user lookup, password checks and password changes, which go to the
 * server, and for their per-user context and file system. GetSessions hands out snapshots, so
 * callers such as CloseAllSessions never iterate the live dictionary.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers.Ftp;
using Rebex.Security.Certificates;

namespace wstin
{
    internal class FtpModuleHost : ServerModuleHost
    {
        /// <summary>
        /// Static, so every host in the process draws ids from one counter. The first session gets
        /// 1, and OnAccepted uses -1 to mean that no id has been assigned yet.
        /// </summary>
        private static int lastSessionId;
        private readonly Server server;
        /// <summary>
        /// Passed with the session id to the session-level Log and LogError calls.
        /// </summary>
        private readonly Type serverType;

        private readonly FtpModule ftpModule;
        private readonly SslMode sslMode;

        /// <summary>
        /// Guards every access to sessions, which is touched by the accept path, by Closed handlers
        /// and by GetSessions.
        /// </summary>
        private readonly object syncRoot;
        private readonly Dictionary<int, ServerSession> sessions;
        /// <summary>
        /// Set by the first accepted Add, after which any further module is refused.
        /// </summary>
        private bool moduleBound;

        private FileServerSettings settings;
        public FileServerSettings Settings { get => settings; private set => settings = value; }
        public FtpModuleHost(Server server, FtpModule ftpModule,
                    SslMode sslMode)
            : base(server)
        {
            syncRoot = new object();
            this.server = server;
            this.ftpModule = ftpModule;
            this.sslMode = sslMode;
            serverType = server.GetType();
            sessions = new Dictionary<int, ServerSession>();
            // The cast throws InvalidCastException unless the server's settings are
            // FileServerSettings, so construction fails for other kinds of server.
            Settings = (FileServerSettings) server.Settings;
        }

        /// <summary>
        /// Tells OnAccepted whether a connection must be refused when no certificate chain is
        /// available.
        /// </summary>
        public bool RequiresCertificate
        {
            get
            {
                if (sslMode == SslMode.Implicit)
                {
                    // ftps mode
                    return true;
                }
                else if (sslMode == SslMode.None)
                {
                    // plain-ftp mode
                    return false;
                }
                else
                {
                    // explicit TLS (AUTH TLS)
                    return (Settings.FtpControlProtection == default(FtpProtection))
                           || (Settings.FtpControlProtection == FtpProtection.Optional
                               && Settings.FtpDataProtection == FtpProtection.Required);
                }
            }
        }


        protected internal override void Add(ServerModule module)
        {
            // Only FtpModule instances are accepted; any other module type is refused with
            // NotSupportedException before the bound flag is touched.
            var fmod = module as FtpModule;
            if (fmod == null)
            {
                throw new NotSupportedException("The "+module.Name+" module cannot be hosted as an FTP subsystem.");
            }
            if (moduleBound)
            {
                throw new NotSupportedException("Module of same kind is already bound.");
            }
            moduleBound = true;
            base.Add(module);
        }

        /// <summary>
        /// Runs once for each accepted socket. The closeSocket flag records who owns the socket: it
        /// stays true on every early rejection, so the finally block closes it. It is cleared once
        /// the socket is handed to the 421 send continuation or to a registered session.
        /// </summary>
        protected internal override void OnAccepted(Socket socket)
        {
            int sessionId = -1;
            var closeSocket = true;
            try
            {
                var remoteEndPoint = socket.RemoteEndPoint;
                server.Log(LogLevel.Debug, "Accepted FTP connection from {0}.", remoteEndPoint);

                // Only IP endpoints are served. Other endpoints return here, and the finally block
                // closes the socket without sending a reply.
                if (!(remoteEndPoint is IPEndPoint))
                {
                    server.Log(LogLevel.Debug, "Rejecting FTP connection from {0} (no IP endpoint).", remoteEndPoint);
                    return;
                }

                object context;
                string message;
                // When the server refuses without a message, the socket is simply closed; when
                // there is a message, a 421 reply carrying it is sent first.
                if (!server.CanAcceptNewSession(remoteEndPoint, socket.LocalEndPoint, out context, out message))
                {
                    if (string.IsNullOrEmpty(message))
                    {
                        server.Log(LogLevel.Debug, "Rejecting FTP connection from {0}.", remoteEndPoint);
                    }
                    else
                    {
                        if (server.IsLogEnabled(LogLevel.Debug))
                        {
                            // Line breaks are flattened so that the message logs as one line.
                            server.Log(LogLevel.Debug, "Rejecting FTP connection from {0} ({1}).", remoteEndPoint,
                                message.Replace("\r\n", " ").Replace("\n", " "));
                        }

                        // send error and close
                        var response = FtpUtil.EncodeResponse("421", message, Settings.FtpEncoding);
                        // The continuation closes the socket once the send has finished, whether
                        // it succeeded or failed, so the finally block must not close it first.
                        closeSocket = false;
                        TaskHelper.Forget(SocketUtil.SendAllAsync(socket, response).ContinueWith(
                            delegate(Task task) { socket.Close(); },
                            CancellationToken.None,
                            TaskContinuationOptions.None,
                            TaskScheduler.Default));
                    }
                    return;
                }

                // The server's own chains are collected first; chains from keys follow below.
                var chains = new List<CertificateChain>();
                foreach (var chain in server.Certificates)
                {
                    chains.Add(chain);
                }
                // Keys add their own chains, except those whose certificate thumbprint
                // ContainsCertificate reports. Keys without a certificate or a chain are skipped.
                foreach (var key in server.Keys)
                {
                    var certificate = key.Certificate;
                    if (certificate != null && !server.ContainsCertificate(certificate.Thumbprint))
                    {
                        var keyChain = key.GetCertificateChain();
                        if (keyChain != null)
                        {
                            chains.Add(keyChain);
                        }
                    }
                }
                // A connection whose mode requires a certificate is refused and logged as an error
                // when no chain was found. The finally block then closes the socket.
                if (RequiresCertificate && chains.Count == 0)
                {
                    server.Log(LogLevel.Error,
                        "Rejecting FTP connection from {0} " + "(no server certificate, TLS_mode={1}, control_protection={2}, data_protection={3}).",
                        remoteEndPoint, sslMode, Settings.FtpControlProtection, Settings.FtpDataProtection);
                    return;
                }

                // Assigned only after every check has passed, so rejected connections do not use
                // up ids.
                sessionId = Interlocked.Increment(ref lastSessionId);

                // The server's admission message is also passed to the FtpSession.
                var connection = new FtpSession(this, sessionId, socket, sslMode, chains.ToArray(), message);
                var session = new ServerSession(connection);
                session.Context = context;
                connection.BindSession(session);
                // Registered before Start, so a Closed event raised during Start can find and
                // remove the entry.
                lock (syncRoot)
                {
                    sessions.Add(sessionId, session);
                }
                // From here on the session owns the socket, so neither catch path nor the finally
                // block closes it.
                closeSocket = false;

                try
                {
                    server.Log(LogLevel.Info, serverType, sessionId,
                        "Started on connection from {0}.", remoteEndPoint);
                    connection.LogWriter = server.LogWriter;
                    // Attached before Start so that a close raised while starting still removes
                    // the session.
                    connection.Closed += OnSessionClosed;
                    connection.Start();
                }
                catch (Exception error)
                {
                    // A failed start is reported through LogError here. Dropping the session means
                    // OnSessionClosed, if it runs later, finds nothing and does not report it
                    // again.
                    lock (syncRoot)
                    {
                        sessions.Remove(sessionId);
                    }
                    server.LogError(session, serverType, error);
                }
            }
            catch (Exception error)
            {
                // Reached when anything before the inner try throws. If no id was assigned yet,
                // sessionId is still -1 and Remove finds nothing. The error is logged at Info
                // level.
                lock (syncRoot)
                {
                    sessions.Remove(sessionId);
                }
                server.Log(LogLevel.Info, "Error while initializing session: {0}", error);
            }
            finally
            {
                if (closeSocket) socket.Close();
            }
        }

        /// <summary>
        /// Handles Closed from an FtpSession. Removal under the lock decides which caller reports
        /// the close; logging and OnSessionEnded then run outside the lock.
        /// </summary>
        private void OnSessionClosed(object sender, ValueEventArgs<Exception> e)
        {
            var connection = (FtpSession) sender;
            lock (syncRoot)
            {
                // Remove fails when the session was already dropped, for example after a failed
                // start. Returning then keeps the close from being logged and passed to
                // OnSessionEnded twice.
                if (!sessions.Remove(connection.Id))
                    return;
            }
            var session = (ServerSession) connection.Session;
            // A non-null Value carries the error the connection ended with, and it is logged
            // before the ordinary close message.
            if (e.Value != null)
            {
                server.LogError(session, serverType, e.Value);
            }
            server.Log(LogLevel.Info, serverType, connection.Id,
                "Closed connection from {0}.", session.ClientEndPoint);
            server.OnSessionEnded(session);
        }

        /// <summary>
        /// Returns true when the server knows the user, or when password authentication is offered
        /// for the name even without a user object, so the client can go on to send a password. The
        /// SSH method that comes back is not used here.
        /// </summary>
        internal bool AcceptUser(ServerSession session, string userName,
                           out ServerUser user, out string message)
        {
            SshAuthenticationMethod sshMethod;
            var methods = server.GetAuthenticationMethods(session, userName,
                out user, out sshMethod, out message);
            return ((user != null) || ((methods & AuthenticationMethods.Password) != 0));
        }

        internal ServerUser Authenticate(ServerSession session, string userName,
                                                  string password, out string message)
        {
            var partial = false;
            var user = server.CheckPassword(session, userName, password, null, IntPtr.Zero, ref partial, out message);
            // A result the server marks as partial is treated as a failure, because, as the log
            // line states, FTP does not support partial authentication.
            if (user != null && partial)
            {
                server.Log(LogLevel.Info, serverType, session.Id,
                    "Partial authentication not supported for FTP.", userName);
                user = null;
            }
            if (user != null)
            {
                server.Log(LogLevel.Info, serverType, session.Id,
                    "Authentication for '{0}' succeeded.", userName);
            }
            else
            {
                server.Log(LogLevel.Info, serverType, session.Id,
                    "Authentication for '{0}' failed.", userName);
            }
            return user;
        }

        internal bool ChangePassword(ServerSession session, string userName,
                 string oldPassword, string newPassword, out string message)
        {
            return server.ChangePassword(session, userName, oldPassword, newPassword, out message);
        }

        /// <summary>
        /// Each call builds a new FtpUserContext tied to this host, its module, and the given
        /// session and user.
        /// </summary>
        internal IUserContext CreateUserContext(ServerSession session, ServerUser user)
        {
            return new FtpUserContext(server, ftpModule, this, session, user);
        }

        internal IpocFileSystem GetFileSystem(ServerSession session,
                           ServerUser user,
                           IUserContext context)
        {
            // when configured with users, try to find the customized
            // file system for the user

            var fsu = user as FileServerUser;
            var fs = server as FileServer;
            // A FileServerUser on a FileServer gets its own file system, which must exist and
            // resolve "/". Either failure ends the session with FtpSessionException. All other
            // users get a new EmptyFileSystem.
            if (fsu != null && fs != null)
            {
                var fse = fsu.CreateFileSystem(fs, session, context);
                if (fse == null)
                {
                    throw new FtpSessionException("File system not available.", false);
                }
                if (fse.GetItemInfo("/") == null)
                {
                    throw new FtpSessionException("Virtual root directory does not exist.", false);
                }
                return fse;
            }

            return new EmptyFileSystem();
        }

        /// <summary>
        /// Copies the values into a new array under the lock, so the caller gets a snapshot that
        /// later adds and removes do not change.
        /// </summary>
        internal override IEnumerable<ServerSession> GetSessions()
        {
            lock (syncRoot)
            {
                var result = new ServerSession[sessions.Count];
                sessions.Values.CopyTo(result, 0);
                return result;
            }
        }

        /// <summary>
        /// Iterates a snapshot because closing a session may raise Closed, whose handler removes
        /// entries from the dictionary.
        /// </summary>
        internal override void CloseAllSessions()
        {
            foreach (var session in GetSessions())
            {
                session.Close();
            }
        }
    }
}
