/*
 * Lets drivers report progress, log messages and poll for cancellation.
 */
namespace LibreViewDeviceDrivers.Interfaces
{
    internal interface IDriverCallback
    {
        void OnProgress(double progress);
        bool IsCancelled();
        void LogMessage(string message);
    }
}
