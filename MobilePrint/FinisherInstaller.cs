/*
 * Registers three IDocumentFinisher implementations in one call. Under Windsor's rules,
 * BaseFinisher, registered first, is the default for a single IDocumentFinisher dependency.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace MobilePrint
{
  public class FinisherInstaller : IWindsorInstaller
  {
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      container.Register(
        Component.For<IDocumentFinisher>().ImplementedBy<BaseFinisher>(),
        Component.For<IDocumentFinisher>().ImplementedBy<Notifier>(),
        Component.For<IDocumentFinisher>().ImplementedBy<Cleaner>()
        );
    }
  }
}
