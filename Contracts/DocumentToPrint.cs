/*
 * Describes one document on its way through conversion, user lookup and printing, holding the
 * outcome of each stage. A converted copy keeps a link to the document it came from, takes its
 * Source from it, and builds its title from that document's metadata. Status combines the stored
 * results into a single job outcome.
 */
using System;
using System.IO;
using System.Text;

namespace Contracts
{
    public class DocumentToPrint
    {
        /// <summary>
        /// The encoding name from the metadata is resolved through Encoding.GetEncoding. The result
        /// is null when there is no metadata or no name. A name the platform does not know makes
        /// GetEncoding throw.
        /// </summary>
        public Encoding Encoding => Metadata?.Encoding != null ? Encoding.GetEncoding(Metadata.Encoding) : null;

        public readonly string LastErrorMessage;
        public readonly DocumentToPrint OriginalDocument;
        public readonly DocumentSourceType Source;
        public AuthenticationResult AuthenticationResult;
        public readonly ConversionResult ConversionResult;
        public readonly string FullFileName;
        public bool? PrintResult;
        public PrintInfo PrintInformation;
        public readonly Metadata Metadata;
        public string Username;

        /// <summary>
        /// The checks run in order, so a successful print wins over any earlier failure. For
        /// example, PrintResult false with ConversionResult Unsuccesfull gives ConversionFailed,
        /// not SendFailed. PrintResult null with Accepted and Unknown falls through to
        /// ProcessingFailed.
        /// </summary>
        public virtual JobStatus Status
        {
            get
            {
                if (PrintResult ?? false)
                    return JobStatus.Processed;
                if (ConversionResult == ConversionResult.Unsuccesfull)
                    return JobStatus.ConversionFailed;
                if (AuthenticationResult == AuthenticationResult.ConnectionFailure || PrintResult == false)
                    return JobStatus.SendFailed;

                return JobStatus.ProcessingFailed;
            }
        }

        /// <summary>
        /// The path stays the same and only the extension changes, so "C:\in\a.docx" becomes
        /// "C:\in\a.pdf".
        /// </summary>
        public string ConvertedFileName => Path.ChangeExtension(FullFileName, ".pdf");

        public DocumentToPrint(string username, string fullFileName, Metadata metadata,
            ConversionResult result = ConversionResult.Unknown,
            string lastErrorMessage = "", DocumentToPrint originalDocument = null, DocumentSourceType source = DocumentSourceType.Unknown)
        {
            FullFileName = fullFileName;
            Username = username;
            ConversionResult = result;
            LastErrorMessage = lastErrorMessage;
            OriginalDocument = originalDocument;
            Metadata = metadata;
            // A copy made from another document reports where the first document came from, and
            // the source argument is then ignored.
            Source = originalDocument != null ? originalDocument.Source : source;
        }

        public string GetDocumentTitle(string prefix)
        {
            return $"{prefix}: {GetDocumentTitle()}";
        }

        public string GetDocumentTitle()
        {
            // For a converted copy the title comes from the original, so the title shows the
            // received name rather than the converted one.
            DocumentToPrint documentWithMetadata = OriginalDocument ?? this;

            if (documentWithMetadata.Metadata != null)
            {
                if (!string.IsNullOrEmpty(documentWithMetadata.Metadata.FileName))
                    return documentWithMetadata.Metadata.FileName;

                if (!string.IsNullOrEmpty(documentWithMetadata.Metadata.OriginalSubject))
                    return documentWithMetadata.Metadata.OriginalSubject;
            }

            return RestoreOriginalFileName(documentWithMetadata.FullFileName);
        }

        private static string RestoreOriginalFileName(string fullFileName)
        {
            string fileName = Path.GetFileNameWithoutExtension(fullFileName);
            string extension = Path.GetExtension(fullFileName);

            // Only names longer than 38 characters lose their last 38, and shorter names stay as
            // they are. For example, "report" followed by 38 more characters plus ".txt" becomes
            // "report.txt".
            if (fileName.Length > 38)
                fileName = fileName.Substring(0, fileName.Length - 38);

            return $"{fileName}{extension}";
        }

        public string GetFileExtensionForFileType()
        {
            if (Metadata == null)
                throw new ArgumentNullException("doc.Metadata");

            // The metadata file name is preferred over the stored path. The extension is
            // lowercased, so ".DOCX" becomes ".docx", and an empty string is returned when there
            // is no extension.
            string fileName = string.IsNullOrEmpty(Metadata.FileName) ? FullFileName : Metadata.FileName;

            return Path.GetExtension(fileName).ToLowerInvariant();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DocumentToPrint))
                return false;

            var other = (DocumentToPrint)obj;

            // Metadata does not override Equals, so two documents are equal only if they share the
            // same Metadata instance. The hash uses only the name and user, and equal documents
            // always have the same values for both.
            return FullFileName == other.FullFileName && Username == other.Username && Metadata == other.Metadata;
        }

        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 31 + FullFileName.GetHashCode();
            hash = hash * 31 + Username.GetHashCode();

            return hash;
        }

        public override string ToString()
        {
            // The word "not" is added unless PrintResult is true.
            return string.Format(
                "({0}, user: [{1}], source: [{2}] authentication: [{3}], conversion: [{4}], status: [{5}], {6} printed)", FullFileName, Username, Source, AuthenticationResult, ConversionResult, Status, PrintResult ?? false ? "" : "not");
        }
    }
}
