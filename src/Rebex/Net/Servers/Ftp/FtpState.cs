namespace Rebex.Net.Servers.Ftp
{
	/// <summary>
	/// State of an FTP session. Some states have a second name used by the login code; values of
	/// 100 and more mean the session is closing or closed.
	/// </summary>
	internal enum FtpState
	{
		Initializing = 0,
		Starting = 1,
		Running = 2,
		UserLoggedIn = Running,
		NegotiatingTls = 3,
		WaitingForPassword = 4,
		PasswordRequired = WaitingForPassword,
		WaitingForAccount = 5,
		PostLoginChallenge = WaitingForAccount,
		WaitingForRNTO = 6,
		EndingSession = 7,
		Closing = 100,
		Closed = 101,
	}
}
