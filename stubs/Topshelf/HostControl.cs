// Stand-in for Topshelf's HostControl: what a running service may ask of the host that runs it.
using System;

namespace Topshelf
{
    public interface HostControl
    {
        // Accepted and logged; the console host has no stop deadline to extend.
        void RequestAdditionalTime(TimeSpan timeRemaining);

        // Asks the host to stop the service; may be called from any thread, more than once.
        void Stop();

        // Asks the host to stop the service and start it again.
        void Restart();
    }
}
