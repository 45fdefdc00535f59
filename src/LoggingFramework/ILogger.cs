/*
 * Logger contract: Init with custom data and a data store, Log, and Uninit.
 */
namespace Welrano.Net.LoggingFramework
{
    public interface ILogger
    {
        void Init(string customData, string dataStore);

        void Log(LogMessage lm);

        void Uninit();
    }
}
