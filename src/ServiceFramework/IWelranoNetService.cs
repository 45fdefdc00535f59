using System.Xml;

using Welrano.Net;
using Welrano.Net.Network;

namespace Welrano.Net.ServiceFramework
{
  /// <summary>
  /// Interface for basic Welrano.Net .NET Service classes.
  /// </summary>
  public interface IWelranoNetService
  {
    /// <summary>
    /// Initialize the Welrano.Net service object from the service configuration XML
    /// </summary>
    /// <param name="initData">the services configuration XML</param>
    void Initialize(XmlNode initData);
    /// <summary>
    /// Uninitialize the this service
    /// </summary>
    void Uninitialize();
  }
}
