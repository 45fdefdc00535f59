/*
 * Declares the contract for a byte-level channel that reads and writes on an untyped
 * per-connection object and reports I/O readiness. It also exposes five thread pools and relays
 * messages to callbacks and status changes to named handlers, each registered and removed through
 * a matching add/remove pair.
 */
using System;

namespace Welrano.Net.Network
{
  public interface ICommunicationChannelCallback
  {
    bool HandleMessage(Message msg, MessageFormatType msgFmtType);
  }

  public interface ICommunicationStatus
  {
    void StatusChanged(ICommunicationChannel src, CommunicationChannelEvent e);
  }

  public interface ICommunicationChannel
  {
    ThreadPool ConnectionThreadPool { get; }
    ThreadPool DataReadThreadPool { get; }
    ThreadPool DataWriteThreadPool { get; }
    ThreadPool IOReadinessThreadPool { get; }
    ThreadPool MessageProcessingThreadPool { get; }

    string Protocol { get; }
    int TimeoutSeconds { get; set; }
    Role Role { get; }

    /// <summary>
    /// The outcome comes back three ways: the bool plus bytesRead and errorCode by ref. Callers
    /// must therefore assign both before the call, and WriteData follows the same pattern.
    /// </summary>
    bool ReadData(object commObject, byte[] buffer, int startIndex, int bytesToRead, int waitMicroSec, int flags, ref int bytesRead, ref CommunicationChannelErrorCode errorCode);
    bool WriteData(object commObject, byte[] buffer, int startIndex, int bytesToWrite, int waitMicroSec, int flags, ref int bytesWritten, ref CommunicationChannelErrorCode errorCode);
    /// <summary>
    /// Unlike the other members, the connection object here is a ref uint, passed along with
    /// bytesTransferred so both can come back to the caller.
    /// </summary>
    IOReadinessReason WaitOnIOReadiness(ref uint commObject, ref int bytesTransferred);
    bool Active(object commObject);
    void Close(object commObject);

    object EndPoint { get; }
    string EndPointString { get; }

    void AddStatusHandler(string name, ICommunicationStatus commStatusHandler, object subObject);
    void RemoveStatusHandler(string name, object subObject);
    void AddCommunicationChannelCallback(ICommunicationChannelCallback commChannelCallback, MessageFormatType msgFmtType);
    void RemoveCommunicationChannelCallback(ICommunicationChannelCallback commChannelCallback, MessageFormatType msgFmtType);
    void NotifyHandleMessage(Message msg, MessageFormatType msgFmtType);
  }

  /// <summary>
  /// Enum for defining the role of a ICommunication channel
  /// </summary>
  public enum Role
  {
    Client = 1,
    Service = 2
  }

  /// <summary>
  /// Error is 0, so a default-initialized value reads as Error.
  /// </summary>
  public enum IOReadinessReason
  {
    Error = 0,
    Read = 1,
    Write = 2
  }

  public enum MessageFormatType
  {
    None,
    Request,
    Response,
    OneWay
  }
}
