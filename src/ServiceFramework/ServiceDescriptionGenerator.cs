using System.Runtime.Remoting;

using Welrano.Net;
using Welrano.Net.Network;
using Welrano.Net.ServiceFramework;

namespace Welrano.Net.ServiceFramework
{
  /// <summary>
  /// Interface for service description generator factory
  /// </summary>
  internal interface IServiceDescriptionGeneratorFactory
  {
    /// <summary>
    /// Gets a service description generator by name
    /// </summary>
    /// <param name="name">The name identifying the service description generator</param>
    /// <returns>a service description generator</returns>
    IServiceDescriptionGenerator GetServiceDescrptionGenerator(string name); 
  }

  /// <summary>
  /// Interface for service description generator objects
  /// </summary>
  internal interface IServiceDescriptionGenerator
  {
    /// <summary>
    /// Generate service descriptions from a .NET service assembly
    /// </summary>
    /// <param name="assemblyName">The .NET service assembly name</param>
    /// <returns>A list of service description</returns>
    ServiceDescription[] GenerateServiceDescriptions(string assemblyName);
  }
}
