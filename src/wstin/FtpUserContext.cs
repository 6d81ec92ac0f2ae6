using System;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers.Ftp;

namespace wstin
{
    /// <summary>
    /// The user context of one FTP session: the server, module, host and session it belongs to,
    /// and the logged-in user.
    /// </summary>
    internal class FtpUserContext : IUserContext
    {
        private readonly Server server;
        private readonly FtpModule module;
        private readonly FtpModuleHost host;
        private readonly ServerSession session;
        private readonly ServerUser user;

        public FtpUserContext(Server server, FtpModule module, FtpModuleHost host,
                     ServerSession session, ServerUser user)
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
