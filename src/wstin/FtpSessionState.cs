/*
 * Holds a session's lifecycle state and applies changes to it under a lock. Closed is final,
 * Closing can move only to Closed, and Starting is reachable only from Initializing. Every other
 * change is accepted.
 */
using Rebex.Net.Servers.Ftp;

namespace wstin
{
    class FtpSessionState
    {
        private readonly object _syncRoot;
        private FtpState _state;

        public FtpState State => _state;

        /// <summary>
        /// States from Closing on count as a group. The code treats this as an ordering of the
        /// enum values.
        /// </summary>
        public bool IsClosingOrClosed => _state >= FtpState.Closing;

        public FtpSessionState()
        {
            _syncRoot = new object();
            _state = FtpState.Initializing;
        }

        /// <summary>
        /// Returns false when the change is refused, which CloseSessionAsync uses so that only one
        /// caller enters Closing.
        /// </summary>
        public bool TrySetState(FtpState newState)
        {
            lock (_syncRoot)
            {
                if (_state == FtpState.Closed)
                {
                    return false;
                }

                if (_state == FtpState.Closing && newState != FtpState.Closed)
                {
                    return false;
                }

                if (newState == FtpState.Starting && _state != FtpState.Initializing)
                {
                    return false;
                }

                _state = newState;
            }

            return true;
        }
    }
}
