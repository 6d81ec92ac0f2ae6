using System;
using Rebex.Net.Servers;

namespace wstin
{
    /// <summary>
    /// Tracks one user's sign-in steps. A name is given first, then either a direct login or a
    /// password followed by a second factor. Each step throws when it is called out of order.
    /// </summary>
    class gugcr
    {
        #region Properties

        public doaxb vxfeq { get; private set; }

        public string mbung { get; private set; }

        public ServerUser wplbq { get; private set; }

        public Func<string, System.Threading.Tasks.Task<bool?>> nqytq { get; private set; }

        public string wesgu { get; private set; }

        public string sbtod { get; private set; }

        public bool mzrtm => vxfeq == doaxb.kxskc;

        #endregion

        /// <summary>
        /// Returns to the initial state and clears everything captured by earlier steps.
        /// </summary>
        public void pzmsh()
        {
            vxfeq = doaxb.znstk;

            mbung = null;

            wplbq = null;
            nqytq = null;
            wesgu = null;
            sbtod = null;
        }

        internal void nnjkf(string userName)
        {
            if (vxfeq != doaxb.znstk)
            {
                throw new InvalidOperationException("Cannot change state to WaitingForPassword.");
            }

            vxfeq = doaxb.wouoq;
            mbung = userName;
        }

        /// <summary>
        /// Stores the verifier, challenge and message used for the second-factor step. The user is
        /// required here, because mfrfg also refuses to complete without one.
        /// </summary>
        internal void qlbul(ServerUser user, Func<string, System.Threading.Tasks.Task<bool?>> verifier, string challenge, string message)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (vxfeq != doaxb.wouoq)
            {
                throw new InvalidOperationException("Cannot change state to WaitingForAccount.");
            }

            vxfeq = doaxb.dizph;

            wplbq = user;
            nqytq = verifier;
            wesgu = challenge;
            sbtod = message;
        }

        internal void mfrfg()
        {
            if (vxfeq != doaxb.dizph || wplbq == null)
            {
                throw new InvalidOperationException("Cannot complete MFA in this state.");
            }

            vxfeq = doaxb.kxskc;
        }

        /// <summary>
        /// Direct login is allowed from the initial state or after a name was given, skipping the
        /// second factor.
        /// </summary>
        internal void gnvnk(ServerUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (vxfeq != doaxb.znstk && vxfeq != doaxb.wouoq)
            {
                throw new InvalidOperationException("Cannot change state to Logged.");
            }

            vxfeq = doaxb.kxskc;
            wplbq = user;
        }
    }
}
