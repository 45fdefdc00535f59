/*
 * Client-side channel that adds connecting to an end point and disconnecting.
 */
namespace Welrano.Net.Network
{
    public interface IClientCommunicationChannel : ICommunicationChannel
    {
        void Connect(object endPoint);
        void Disconnect();
    }
}
