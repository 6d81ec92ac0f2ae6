/*
 * Defines a two-value state stored as a byte, where Inactive is zero and so is the default.
 */
namespace TinyFtpServer
{
    internal enum ContextState : byte
    {
        Inactive = 0,
        Active = 1
    }
}
