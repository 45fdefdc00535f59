namespace Welrano.Net.Network
{
    /// <summary>
    /// Status events passed to channel status handlers; Closed is the only one.
    /// </summary>
    public enum CommunicationChannelEvent
    {
        Closed = 0
    }
}
