/*
 * Declares the contracts for stopping the host with an error, recording an error flag, and
 * terminating the service.
 */
using Common;
using NLog;
using Topshelf;

namespace MobilePrint
{
    public interface IHostControlWithErrorTracking : HostControl
    {
        void StopWithError();
    }

    public interface IErrorTracker
    {
        bool IsErrorSet { get; }
        void SetError();
    }

    public interface IServiceTerminator
    {
        void Terminate();
    }
}
