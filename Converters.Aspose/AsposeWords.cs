/*
 * Converts word-processing and HTML-type files to PDF with Aspose.Words. SetConversionMethods
 * stores the configuration and timeout in static fields, registers ConvertDocument and ConvertHtml
 * by extension and puts the "Fonts" folder first among font sources. Word files are saved through
 * WordDocument with the timeout. HTML-type files are loaded with a callback that admits only
 * resources the file lists when read as a mail message, get the default paper size on every
 * section and are saved without a timeout.
 */
using Aspose.Email;
using Aspose.Words;
using Aspose.Words.Fonts;
using Aspose.Words.Loading;
using Configuration;
using Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using LoadOptions = Aspose.Words.LoadOptions;
using SaveFormat = Aspose.Words.SaveFormat;

namespace Converters.Aspose
{
    using Document = global::AsposeConverter.WordDocument;
    public static class AsposeWords
    {
        private const string supportedDocumentExtensions = ".doc, .dot, .docx, .dotx, .docm, .dotm, .rtf, .odt, .ott";
        private const string supportedHtmlExtensions = ".htm, .html, .xhtml, .mht, .mhtm, .mhtml, .xml";

        private static IConfiguration configuration;

        /// <summary>
        /// Reads the input as a mail message and records the content ID and absolute link of every
        /// linked resource, both in the alternate views and on the message itself.
        /// </summary>
        private class MhtmlResourceLoadingCallback : IResourceLoadingCallback
        {
            private readonly HashSet<string> resourceNames;

            public MhtmlResourceLoadingCallback(string fullFileName)
            {
                var message = MailMessage.Load(fullFileName);
                resourceNames = new HashSet<string>();
                foreach (var resource in message.AlternateViews
                                                .SelectMany(v => v.LinkedResources)
                                                .Concat(message.LinkedResources))
                {
                    resourceNames.Add(resource.ContentId);
                    if (resource.ContentLink != null && !resourceNames.Contains(resource.ContentLink.AbsoluteUri))
                    {
                        resourceNames.Add(resource.ContentLink.AbsoluteUri);
                    }
                }
            }

            public ResourceLoadingAction ResourceLoading(ResourceLoadingArgs args)
            {
                // A "cid:" reference is matched by its bare ID, so "cid:img1" looks up "img1". Any
                // other URI must match a recorded absolute link exactly.
                string resName = (args.Uri.StartsWith("cid:") ? args.Uri.Substring(4) : args.Uri);
                if (!resourceNames.Contains(resName))
                {
                    // Unlisted resources are skipped and never loaded; listed ones go through the
                    // library's default loading.
                    return ResourceLoadingAction.Skip;
                }

                return ResourceLoadingAction.Default;
            }
        }

        private const string conversionTimeoutOption = "conversionTimeout";
        /// <summary>
        /// Set from the "conversionTimeout" option at registration and passed to TryToSave as its
        /// Join timeout.
        /// </summary>
        private static int conversionTimeout;

        public static void SetConversionMethods(Dictionary<string, Action<DocumentToPrint>> conversionMethods, IConfiguration mpsConfiguration, IConversionConfiguration mpsConversionConfiguration)
        {
            configuration = mpsConfiguration;
            conversionTimeout = DocumentConverter.ParseTimeout(mpsConversionConfiguration, conversionTimeoutOption);

            foreach (var ext in supportedDocumentExtensions.Split(','))
                conversionMethods[ext.Trim()] = ConvertDocument;

            foreach (var ext in supportedHtmlExtensions.Split(','))
                conversionMethods[ext.Trim()] = ConvertHtml;

            AddCustomFontFolder();
        }

        private static void ConvertDocument(DocumentToPrint document)
        {
            var doc = new Document(document.FullFileName);
            doc.TryToSave(document.ConvertedFileName, SaveFormat.Pdf, conversionTimeout);
        }

        private static void ConvertHtml(DocumentToPrint document)
        {
            var inputFile = document.FullFileName;
            var loadOptions = new LoadOptions();
            // Only ".mhtml" forces the MHTML format; ".mht", ".mhtm" and the HTML extensions keep
            // the default load format. The comparison is case-sensitive.
            if (Path.GetExtension(inputFile) == ".mhtml")
                loadOptions.LoadFormat = global::Aspose.Words.LoadFormat.Mhtml;

            // Every registered HTML-type extension except ".xml" gets the callback, which reads
            // the file as a mail message when it is constructed.
            if (Path.GetExtension(inputFile) != ".xml")
                loadOptions.ResourceLoadingCallback = new MhtmlResourceLoadingCallback(inputFile);

            var doc = new global::Aspose.Words.Document(inputFile, loadOptions);
            foreach (Section section in doc.Sections)
            {
                // Each section gets A4 or Letter from the configured default, replacing the size
                // it was loaded with.
                section.PageSetup.PaperSize = configuration.DefaultPaperSize == global::Configuration.PaperSize.A4 ? global::Aspose.Words.PaperSize.A4 : global::Aspose.Words.PaperSize.Letter;
            }

            doc.Save(document.ConvertedFileName, SaveFormat.Pdf);
        }

        private static void AddCustomFontFolder()
        {
            var settings = FontSettings.DefaultInstance;
            var fontSources = new List<FontSourceBase>(settings.GetFontsSources());
            // The true argument scans subfolders. Inserting at index 0 makes this folder searched
            // before the sources already configured.
            fontSources.Insert(0, new FolderFontSource("Fonts", true));
            settings.SetFontsSources(fontSources.ToArray());
        }
    }
}
