/*
 * Registers each document converter implementation under the shared DocumentConverter service,
 * then the conversion configuration, and finally an aggregate IDocumentConverter. The aggregate is
 * built from every DocumentConverter registered above, passed to it as a fixed array.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Contracts;
using Converters;
using Converters.Aspose;
using Converters.ImageMagick;
using Converters.iTextImgConverter;
using Converters.LibreOffice;
using Converters.MicrosoftOffice2010;
using Converters.TextFile;

namespace MobilePrint
{
  public class ConverterInstaller : IWindsorInstaller
  {
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      container.Register(
        Component.For<DocumentConverter>().ImplementedBy<OfficeConverter>()
        );

      container.Register(
        Component.For<DocumentConverter>().ImplementedBy<OoDocumentConverter>()
        );

      container.Register(
        Component.For<DocumentConverter>().ImplementedBy<ImageMagickConverter>()
        );

      container.Register(
        Component.For<DocumentConverter>().ImplementedBy<iTextImageConverter>()
        );

      container.Register(
        Component.For<DocumentConverter>().ImplementedBy<TextFileConverter>()
        );

      container.Register(
        Component.For<DocumentConverter>().ImplementedBy<Converters.Aspose.AsposeConverter>()
        );

      container.Register(
        Component.For<DocumentConverter>().ImplementedBy<NonConverter>()
        );

      // IConversionConfiguration
      container.Register(
        Component.For<IConversionConfiguration>().ImplementedBy<ConversionConfiguration>()
        );
      
      // ResolveAll runs at install time, so every converter registered above is constructed
      // immediately and the resulting instances are fixed into the aggregate as a value. A
      // converter registered after this call is not part of that array.
      container.Register(
        Component.For<IDocumentConverter>().ImplementedBy<AggregateConverter>().DependsOn(Dependency.OnValue<DocumentConverter[]>(container.ResolveAll<DocumentConverter>()))
        );
    }
  }
}
