// Stand-in for Topshelf's ServiceControl: the service that the host starts and stops.
namespace Topshelf
{
    public interface ServiceControl
    {
        // Returns false when the service could not start.
        bool Start(HostControl hostControl);

        // Returns false when the service could not stop.
        bool Stop(HostControl hostControl);
    }
}
