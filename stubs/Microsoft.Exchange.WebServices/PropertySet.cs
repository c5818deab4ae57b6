// Stand-in for the EWS property sets and schemas: a PropertySet names which item properties Bind
// loads. The item id is always loaded; reading a property that was not loaded throws, as with
// the real client.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class PropertyDefinitionBase
    {
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
        public static readonly PropertyDefinition Body = new PropertyDefinition("Body");
        public static readonly PropertyDefinition TextBody = new PropertyDefinition("TextBody");
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments");

        internal ItemSchema()
        {
        }
    }

    public class EmailMessageSchema : ItemSchema
    {
        public static readonly PropertyDefinition From = new PropertyDefinition("From");

        internal EmailMessageSchema()
        {
        }
    }

    public class PropertySet
    {
        private readonly List<PropertyDefinitionBase> properties;

        /// <summary>
        /// Only the item id.
        /// </summary>
        public PropertySet()
        {
            properties = new List<PropertyDefinitionBase>();
        }

        /// <summary>
        /// The item id and the given properties.
        /// </summary>
        public PropertySet(params PropertyDefinitionBase[] additionalProperties)
        {
            properties = (additionalProperties ?? new PropertyDefinitionBase[0]).Where(p => p != null).Distinct().ToList();
        }

        internal bool IsEmpty => properties.Count == 0;

        internal bool Contains(PropertyDefinitionBase property)
        {
            return properties.Contains(property);
        }

        public override string ToString()
        {
            return properties.Count == 0 ? "IdOnly" : "IdOnly + " + string.Join(", ", properties);
        }
    }
}
