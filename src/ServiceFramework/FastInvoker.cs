using System.Reflection.Emit;

using Welrano.Net;
using Welrano.Net.Utility;
using Welrano.Net.Network;
using Welrano.Net.Network.Protocols;

namespace Welrano.Net.ServiceFramework
{
  /// <summary>
  /// This is the shape of a call made through a generated delegate: the target instance followed by
  /// its arguments in parameter order.
  /// </summary>
  public delegate object FastInvokeHandler(object target,object[] paramters);
}
