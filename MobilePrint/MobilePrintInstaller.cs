/*
 * Registers the MobilePrint component under its own class type, so the container can resolve it
 * directly.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace MobilePrint
{
  public class MobilePrintInstaller : IWindsorInstaller
  {
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      container.Register(Component.For<MobilePrint>());
    }
  }
}
