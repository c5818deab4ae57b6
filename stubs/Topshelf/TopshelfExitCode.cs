// Stand-in for Topshelf's exit code enum: the value HostFactory.Run returns and the program
// hands back as its process exit code.
namespace Topshelf
{
    public enum TopshelfExitCode
    {
        // The service started, ran and stopped cleanly.
        Ok = 0,

        // The service factory, Start or Stop threw, or no service was configured.
        AbnormalExit = 1,

        // The service's Start or Stop returned false.
        ServiceControlRequestFailed = 2
    }
}
