namespace Welrano.Net.Network
{
  /// <summary>
  /// Interface for service communication channel
  /// </summary>
  public interface ISerivceCommunicationChannel : ICommunicationChannel
  {
    /// <summary>
    /// Starts a service communication channel
    /// </summary>
    /// <param name="endPoint">Protocol specified service end point.
    /// In .NET it is an IPEndPoint object</param>
    void Start(object endPoint);
    /// <summary>
    /// Stops a service communication channel
    /// </summary>
    void Stop();
    /// <summary>
    /// Waits for the service communication channel to stop
    /// </summary>
    /// <param name="milliSeconds">number of milliSeconds to wait</param>
    /// <returns>Whether the service communication channel is stopped because
    /// Stop() is called</returns>
    bool WaitOnStop(int milliSeconds);
  }
}
