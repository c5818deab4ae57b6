/*
 * Registers the Aspose license, one document source for each configured email source and each
 * configured folder source, and a default merged source that wraps all of them. IConfiguration
 * must already be registered, because it is resolved as soon as this installer runs.
 */
using System;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Configuration;
using Contracts;
using DownloadedEmailSource;

namespace MobilePrint
{
  public class DocumentSourceInstaller : IWindsorInstaller
  {
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      var configuration = container.Resolve<IConfiguration>();

      container.Register(
        Component.For<IAsposeLicense>().ImplementedBy<AsposeLicense>()
        );

      foreach (EmailSourceSettings emailSourceSettings in configuration.EmailSources)
      {
        // Each email source is named by its SourceId, so two settings with the same id produce a
        // duplicate component name and registration fails.
        container.Register(Component.For<IDocumentSource>().ImplementedBy<EmailSource>().DependsOn(Dependency.OnValue("SourceId", emailSourceSettings.SourceId)).Named(emailSourceSettings.SourceId));
      }

      foreach (FolderSourceSettings folderSourceSettings in configuration.FolderSources)
      {
        // Folder sources get a random GUID as their name, so several folder sources never clash on
        // names.
        container.Register(Component.For<IDocumentSource>().ImplementedBy<HotfolderSource.HotfolderSource>().DependsOn(Dependency.OnValue("folderSettings", folderSourceSettings)).Named(Guid.NewGuid().ToString()));
      }

      // ResolveAll creates every source registered so far. IsDefault makes the merged source the
      // component that a plain IDocumentSource dependency receives.
      container.Register(
        Component.For<IDocumentSource>().ImplementedBy<MergedDocumentSource>().DependsOn(Dependency.OnValue<IDocumentSource[]>(container.ResolveAll<IDocumentSource>())).IsDefault()
        );
    }
  }
}
