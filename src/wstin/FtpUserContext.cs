using System;

namespace wstin
{
    /// <summary>
    /// The user context of one FTP session: the server, module, host and session it belongs to,
    /// and the logged-in user.
    /// </summary>
    internal class FtpUserContext : IUserContext
    {
        private readonly Rebex.Net.Servers.Core.Server server;
        private readonly Rebex.Net.Servers.Ftp.FtpModule module;
        private readonly FtpModuleHost host;
        private readonly Rebex.Net.Servers.ServerSession session;
        private readonly Rebex.Net.Servers.ServerUser user;

        public FtpUserContext(Rebex.Net.Servers.Core.Server server, Rebex.Net.Servers.Ftp.FtpModule module, FtpModuleHost host,
                     Rebex.Net.Servers.ServerSession session, Rebex.Net.Servers.ServerUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            this.server = server;
            this.module = module;
            this.host = host;
            this.session = session;
            this.user = user;
        }

        /// <summary>
        /// The home directory is the root of the user's file system.
        /// </summary>
        public string GetHomePath()
        {
            return "/";
        }
    }
}
