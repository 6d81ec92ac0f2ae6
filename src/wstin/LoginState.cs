/*
 * Tracks one session's login as a small state machine. ExpectPassword moves NotStarted to
 * PasswordExpected, ExpectCode moves that to CodeExpected, and CompleteCode ends in LoggedIn.
 * LogIn jumps straight to LoggedIn from NotStarted or PasswordExpected. Each step checks the
 * current Step and throws InvalidOperationException on a wrong order. Reset is the only way back
 * to NotStarted.
 */
using System;
using System.Threading.Tasks;
using Rebex.Net.Servers;

namespace wstin
{
    class LoginState
    {
        #region Properties

        public LoginStep Step { get; private set; }

        public string UserName { get; private set; }

        public ServerUser User { get; private set; }

        public Func<string, Task<bool?>> CodeVerifier { get; private set; }

        public string SuccessMessage { get; private set; }

        public string RejectionMessage { get; private set; }

        /// <summary>
        /// Only LoggedIn counts, so a user stored by ExpectCode is not yet logged in.
        /// </summary>
        public bool IsLoggedIn => Step == LoginStep.LoggedIn;

        #endregion

        /// <summary>
        /// Clears every property, so a new login can start after any step, including LoggedIn.
        /// </summary>
        public void Reset()
        {
            Step = LoginStep.NotStarted;

            UserName = null;

            User = null;
            CodeVerifier = null;
            SuccessMessage = null;
            RejectionMessage = null;
        }

        internal void ExpectPassword(string userName)
        {
            // A second USER-style call while a login is under way throws rather than replacing
            // UserName.
            if (Step != LoginStep.NotStarted)
            {
                throw new InvalidOperationException("Cannot change state to WaitingForPassword.");
            }

            Step = LoginStep.PasswordExpected;
            UserName = userName;
        }

        /// <summary>
        /// Stores the verifier, challenge and message used for the second-factor step. The user is
        /// required here, because CompleteCode also refuses to complete without one.
        /// </summary>
        internal void ExpectCode(ServerUser user, Func<string, Task<bool?>> verifier, string successMessage, string rejectionMessage)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (Step != LoginStep.PasswordExpected)
            {
                throw new InvalidOperationException("Cannot change state to WaitingForAccount.");
            }

            Step = LoginStep.CodeExpected;

            User = user;
            CodeVerifier = verifier;
            SuccessMessage = successMessage;
            RejectionMessage = rejectionMessage;
        }

        internal void CompleteCode()
        {
            // The User check repeats ExpectCode's null guard.
            if (Step != LoginStep.CodeExpected || User == null)
            {
                throw new InvalidOperationException("Cannot complete MFA in this state.");
            }

            Step = LoginStep.LoggedIn;
        }

        internal void LogIn(ServerUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            // LogIn keeps the UserName stored by ExpectPassword, and from CodeExpected it throws,
            // so that path must end through CompleteCode.
            if (Step != LoginStep.NotStarted && Step != LoginStep.PasswordExpected)
            {
                throw new InvalidOperationException("Cannot change state to Logged.");
            }

            Step = LoginStep.LoggedIn;
            User = user;
        }
    }
}
