/*
 * Names five node kinds numbered from one, so a default zero value matches none of them.
 */
namespace TinyFtpServer
{
    internal enum FtpNodeKind
    {
        File = 1,
        Directory = 2,
        Link = 3,
        Drive = 4,
        Root = 5
    }
}
