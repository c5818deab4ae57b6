/*
 * Routes Office document conversions to one of three COM-based processors by file extension.
 * Initialize reads the idle lifetime option, builds the Word, Excel and PowerPoint processors and
 * registers each under several extensions, so one processor serves all its extensions.
 * ConvertOrReturnError looks the processor up by extension and returns its error text, and Dispose
 * disposes each distinct processor once.
 */
namespace Converters.MicrosoftOffice2010
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Contracts;

    public class OfficeConverter : DocumentConverter
    {
        /// <summary>
        /// Keys include the dot and are matched case-sensitively; several keys point to the same
        /// processor instance.
        /// </summary>
        private readonly Dictionary<string, ConvertProcessor> convertProcessors = new Dictionary<string, ConvertProcessor>();

        private const string msOfficeIdleOptionName = "msOfficeIdleLifeTime";
        /// <summary>
        /// Milliseconds, used when the option is missing or not an integer.
        /// </summary>
        private const int officeIdleLifeTimeDefault = 10000;

        public override string ConverterName
        {
            get { return "msOffice"; }
        }

        public override bool Initialize(IConversionConfiguration conversionConfiguration)
        {
            int officeIdleLifeTime = GetOfficeIdleLifeTime(conversionConfiguration);

            // Each processor is tried even if an earlier one failed; the extensions of a failed
            // one stay unregistered.
            bool wordInitialized = InitializeConverter(i => new WordConvertProcessor(i), officeIdleLifeTime, ".docx", ".doc", ".odt", ".rtf");
            bool excelInitialized = InitializeConverter(i => new ExcelConvertProcessor(i), officeIdleLifeTime, ".xlsx", ".xls", ".ods");
            bool powerPointInitialized = InitializeConverter(i => new PowerPointConvertProcessor(i), officeIdleLifeTime, ".pptx", ".ppt", ".odp");

            // base.Initialize is always evaluated; success needs it plus at least one processor,
            // so Word and PowerPoint created with Excel failing still returns true.
            return base.Initialize(conversionConfiguration) && (wordInitialized || excelInitialized || powerPointInitialized);
        }

        /// <summary>
        /// Examples: no option gives 10000, "abc" fails int.TryParse and gives 10000, "30000" gives
        /// 30000; the result is handed to the processors as milliseconds.
        /// </summary>
        private static int GetOfficeIdleLifeTime(IConversionConfiguration conversionConfiguration)
        {
            string officeIdleLifeTimeStr;
            int officeIdleLifeTime;
            if (!conversionConfiguration.Options.TryGetValue(msOfficeIdleOptionName, out officeIdleLifeTimeStr))
            {
                logger.Info("{0} option not provided, using default value: {1}.", msOfficeIdleOptionName, officeIdleLifeTimeDefault);
                officeIdleLifeTime = officeIdleLifeTimeDefault;
            }
            else if (!int.TryParse(officeIdleLifeTimeStr, out officeIdleLifeTime))
            {
                logger.Info("Parsing of {0} option failed, using default value: {1}.", msOfficeIdleOptionName, officeIdleLifeTimeDefault);
                officeIdleLifeTime = officeIdleLifeTimeDefault;
            }
            else
            {
                logger.Info("Using {0} provided value: {1}.", msOfficeIdleOptionName, officeIdleLifeTime);
            }
            return officeIdleLifeTime;
        }

        /// <summary>
        /// Extensions are mapped only after the constructor returns, so a throwing constructor
        /// leaves none mapped; a repeated extension overwrites the earlier mapping.
        /// </summary>
        private bool InitializeConverter(Func<int, ConvertProcessor> constructor, int officeIdleLifeTime, params string[] extensions)
        {
            try
            {
                ConvertProcessor processor = constructor(officeIdleLifeTime);
                foreach (string extension in extensions)
                {
                    convertProcessors[extension] = processor;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during MS Office converter initialization.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exact key lookup: ".DOCX", or "docx" without the dot, is not supported.
        /// </summary>
        public override bool FormatSupported(string extension)
        {
            return convertProcessors.ContainsKey(extension);
        }

        protected override string ConvertOrReturnError(DocumentToPrint document)
        {
            string extension = document.GetFileExtensionForFileType();
            // Expects a registered extension; the indexer throws KeyNotFoundException otherwise.
            ConvertProcessor processor = convertProcessors[extension];
            // The bool result is ignored; the outcome is read from ConversionError, which is empty
            // after success.
            processor.ConvertFileToPdf(document.FullFileName, document.ConvertedFileName);
            return processor.ConversionError;
        }

        public override void Dispose()
        {
            // Distinct because one processor sits under several keys; without it the Word
            // processor would be disposed four times.
            foreach (ConvertProcessor convertProcessor in convertProcessors.Values.Distinct())
            {
                convertProcessor.Dispose();
            }
        }
    }
}
