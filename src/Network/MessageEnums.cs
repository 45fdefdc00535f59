/*
 * Defines the message kinds, the CR and LF byte codes, and the states for the request/response
 * line, header lines and body.
 */
using System.Reflection.Emit;

using Welrano.Net;
using Welrano.Net.Network;
using Welrano.Net.Network.Protocols;

namespace Welrano.Net.Network
{
  public enum MessageType
  {
    RequestResponse = 1,
    OneWay = 2
  }
}
namespace Welrano.Net.Network.Protocols
{
  enum CharCodes : byte
  {
    CR = (byte)'\r',
    LF = (byte)'\n'
  }

  enum MessageState
  {
    RequestResponseLine = 1,
    HeaderLine = 2,
    BodyLine = 3
  }
}
