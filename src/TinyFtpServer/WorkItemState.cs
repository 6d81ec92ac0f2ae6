/*
 * Lists three stages with implicit values zero to two, which makes Queued the default value.
 */
namespace TinyFtpServer
{
    internal enum WorkItemState
    {
        Queued,
        Running,
        Finished
    }
}
