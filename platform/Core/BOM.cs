/*
 * Shared business object types. IBOMCollection lets code add entities to a collection without
 * knowing its element type, and BOMCollection<T> and IdCollection are serializable lists. Message
 * holds a notification's subject, body and recipients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TrackIt.Core.BOM
{
    public interface IModifiedValuesProvider
    {
        Hashtable GetModifiedValues();
    }

    public interface IHasStringValue
    {
        string StringValue { get; }
    }

    /// <summary>
    /// A collection of business objects.
    /// </summary>
    public interface IBOMCollection : IList
    {
    }

    /// <summary>
    /// Gets IBOMCollection's IList members from List&lt;T&gt;, so Cache can fill it through
    /// IList.Add; adding an object that is not a T throws.
    /// </summary>
    [Serializable]
    public class BOMCollection<T> : List<T>, IBOMCollection
    {
    }

    [Serializable]
    public class IdCollection : List<int>
    {
        public IdCollection()
        {
        }

        /// <summary>
        /// Copies the ids in enumeration order.
        /// </summary>
        public IdCollection(IEnumerable<int> ids) : base(ids)
        {
        }
    }
}

namespace TrackIt.Core.BOM.Notification
{
    public class MessageAddress
    {
        public MessageAddress(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }

    public class Message
    {
        public Message()
        {
            // Starts with an empty list so ToAddressValue and callers adding recipients never meet
            // null; the private setter keeps the list from being replaced.
            ToAddresses = new List<MessageAddress>();
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public List<MessageAddress> ToAddresses { get; private set; }

        /// <summary>
        /// The addresses as one display value.
        /// </summary>
        public string ToAddressValue
        {
            // For example, addresses a and b give "a; b"; an empty list gives an empty string.
            get { return String.Join("; ", ToAddresses.Select(a => a.Address)); }
        }
    }
}
