/*
 * Registers the mail sender, the mail builder and the SMTP helper. SmtpHelper is registered under
 * its own concrete type rather than behind an interface.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Contracts;
using MailSender;

namespace MobilePrint
{
  public class MailSendingInstaller : IWindsorInstaller
  {
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      container.Register(
        Component.For<IMailSender>().ImplementedBy<MailSender.MailSender>(),
        Component.For<IMailBuilder>().ImplementedBy<MailBuilder>(),
        Component.For<SmtpHelper>()
        );
    }
  }
}
