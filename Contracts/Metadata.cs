/*
 * Holds the settings that come with a document: file and subject, sender and user, print options,
 * text encoding, and its group id and group size. FileName is changed on every assignment, while
 * all other properties store exactly what they are given.
 */
using System;

namespace Contracts
{
    public class Metadata
    {
        private string fileName;

        public string FileName
        {
            get { return fileName; }
            // Every assigned name passes through GetValidFileName before it is stored, so the
            // getter returns that processed form and never the raw value.
            set { fileName = value.GetValidFileName(); }
        }

        public int NumberOfDocumentsInGroup { get; set; }
        public Guid GroupId { get; set; }
        public string Email { get; set; }
        public string User { get; set; }
        public string OriginalSubject { get; set; }
        public bool? BW { get; set; }
        public bool? Duplex { get; set; }
        public int? Copies { get; set; }
        public string Pages { get; set; }
        public string Encoding { get; set; }

        public override string ToString()
        {
            // All properties are listed, in brackets, for logging.
            return $"FileName=[{FileName}], Email=[{Email}], User=[{User}], OriginalSubject=[{OriginalSubject}], BW=[{BW}], Duplex=[{Duplex}], Copies=[{Copies}], Pages=[{Pages}], Encoding=[{Encoding}], NumberOfDocuments=[{NumberOfDocumentsInGroup}], GroupId=[{GroupId}].";
        }
    }
}
