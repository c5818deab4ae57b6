// Stand-in for the EWS client's small service types: credentials, the item view, the result of
// FindItems, the trace listener and the enums that the downloader uses.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2013
    }

    public enum WellKnownFolderName
    {
        Inbox
    }

    public enum DeleteMode
    {
        HardDelete
    }

    public enum BodyType
    {
        HTML,
        Text
    }

    [Flags]
    public enum TraceFlags : long
    {
        None = 0,
        EwsRequest = 1,
        EwsResponse = 2,
        All = EwsRequest | EwsResponse
    }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    /// <summary>
    /// The user name picks the mailbox folder; password and domain are not checked.
    /// </summary>
    public class WebCredentials
    {
        public WebCredentials(string username, string password, string domain)
        {
            UserName = username;
        }

        internal string UserName { get; }
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
            if (pageSize <= 0)
            {
                throw new ArgumentException("The page size must be greater than zero.", nameof(pageSize));
            }

            PageSize = pageSize;
        }

        public int PageSize { get; }
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        private readonly List<TItem> items;

        internal FindItemsResults(List<TItem> items)
        {
            this.items = items;
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
