using System;
using System.Text;
using Newtonsoft.Json;

namespace RemoteProxies
{
    #region class JobInfo

    /// <summary>
    /// Provide JSON serializable instance with information about posting job.
    /// </summary>
    /// <remarks>
    /// Members and fields are published only to be easy to be serializable.
    /// </remarks>
    internal class JobInfo
    {
        /// <summary>Informs that the finishing option is skipped.</summary> 
        private const string unset = "Unset";

        /// <summary>Informs that the duplex mode should be set to Duplex.</summary>
        private const string duplex = "Duplex";

        /// <summary>Serializable job.</summary>
        public readonly Guid Id;

        /// <summary>Serializable queue.</summary>
        public readonly string QueueName = "secure";

        /// <summary>
        /// Every job is sent with these same tags, serialized as a JSON array.
        /// </summary>
        public readonly string[] Tags = new[] { "Mobile" };

        public readonly string[] JobLanguages = new[] { "Pdf" };

        /// <summary>Encapsulates all methods for setting finishers for the job.</summary>
        public readonly object FinishingOptions;

        /// <summary>Serializable file size.</summary>
        public readonly long Size;

        /// <summary>Serializable job title.</summary>
        public readonly string Title;

        /// <summary>Serializable user name.</summary>
        public readonly string UserName;

        #region Related to class JobInfo

        /// <summary>Context for sending job information.</summary>
        /// <param name="id">The unique identifier of the job.</param>
        /// <param name="title">The name of the job where is printed.</param>
        /// <param name="dataFileSize">The size in byte of job.</param>
        /// <param name="userName">The user name who is printing the job.</param>
        /// <param name="forceBw">True if job will be forced as BlackAndWhite, false otherwise.</param>
        /// <param name="forceDuplex">True if job will be forced as Duplex, false otherwise.</param>
        internal JobInfo(Guid id, string title, long dataFileSize, string userName, bool forceBw = false, bool forceDuplex = false)
        {
            Id = id;
            Title = title;
            Size = dataFileSize;
            UserName = userName;
            // FinishingOptions stays null unless one flag is set, so it is serialized as a JSON
            // null.
            if (forceBw || forceDuplex)
            {
                // The property names here become JSON keys, so renaming one changes the payload.
                // Options not forced are sent as "Unset", Copies is always 1, and BooklettingMode
                // is sent as an empty object.
                FinishingOptions = new
                {
                    Grayscale = forceBw,
                    DuplexMode = forceDuplex ? duplex : unset,
                    Copies = 1,
                    PunchingSide = unset,                    
                    StaplerPosition = unset,
                    StaplerType = unset,
                    OutputTray = unset,
                    BooklettingMode = new { }
                };
            }
        }

        /// <summary>Return JSON Base64 encoded serialized string from this instance.</summary>
        public string AsBase64()
        {
            // Json.NET writes the public fields, including the readonly ones, but not the private
            // constants. The UTF-8 JSON is then Base64 encoded, so every 3 bytes become 4
            // characters.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)));
        }

        #endregion // Related to class JobInfo
    }

    #endregion // class JobInfo
}
