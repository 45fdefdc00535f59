/*
 * Declares protocol objects bound to a DataChannel that yield messages and expose a response
 * through an event plus a message. Alongside them are their factory and message sinks created for
 * an owning protocol.
 */
using System.Collections.Generic;
using System.Threading;

namespace Welrano.Net.Network
{
  public interface IProtocol
  {
    List<Message> GetMessages();
    void HandleMessage(Message msg);
    void Close();

    ManualResetEvent ResponseEvent { get;}
    Message ResponseMessage { get;}

    DataChannel Channel {get; set;}
    string Name { get; set; }
  }

  public interface IProtocolFactory
  {
    IProtocol GetProtocolObject();
  }

  public interface IProtocolMessageSink
  {
    bool HandleMessage(Message msg);
    void Close();

    IProtocol ProtocolObject { get; set;}
    string Name { get;}
  }

  public interface IProtocolMessageSinkFactory
  {
    IProtocolMessageSink[] GetProtocolMessageSinks(IProtocol owningProtocolObject);

    string Name { get; }
  }
}
