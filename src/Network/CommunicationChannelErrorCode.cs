/*
 * Outcome of a channel read or write: error, success or would block.
 */
namespace Welrano.Net.Network
{
    public enum CommunicationChannelErrorCode
    {
        Error = 0,
        Success = 1,
        WouldBlock = 2
    }
}
