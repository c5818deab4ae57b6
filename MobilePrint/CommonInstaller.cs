/*
 * Registers EncodingDetector as the implementation of IEncodingDetector, so any component that
 * depends on that interface receives it from the container.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using MobilePrint.Common;
using Contracts;

namespace MobilePrint
{
  public class CommonInstaller : IWindsorInstaller
  {
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      container.Register(
        Component.For<IEncodingDetector>().ImplementedBy<EncodingDetector>()
        );
    }
  }
}
