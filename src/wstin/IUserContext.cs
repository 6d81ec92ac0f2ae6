namespace wstin
{
    /// <summary>
    /// The user context of a logged-in session; ls-style listings receive it too.
    /// </summary>
    internal interface IUserContext
    {
        /// <summary>
        /// Returns the virtual path of the user's home directory.
        /// </summary>
        string GetHomePath();
    }
}
