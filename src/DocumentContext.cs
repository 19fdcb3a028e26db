using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ELVIVEX.Templater;

namespace Templating
{
    /// <summary>
    /// The editor schema of one document: the shape of the data each Process call binds (types,
    /// members, columns, keys and nested values), kept as XML that the finisher writes into the
    /// document for the host program's editor.
    /// </summary>
    internal class DocumentContext
    {
        static readonly string DataName = StringTable.jbq(53310), MemberName = StringTable.jbq(53312), NameAttribute = StringTable.jbq(53314),
            TypeAttribute = StringTable.jbq(53316), OwnerName = StringTable.jbq(53318), TagName = StringTable.jbq(53320);
        readonly HashSet<MemberInfo> blacklist;
        readonly Func<object, IDictionary<string, TagMetadata>> metadataResolver;
        readonly char separator;
        // Named as the element the finisher looks for in the document's data part.
        readonly XElement root = new XElement(StringTable.jbq(45818));

        public DocumentContext(HashSet<MemberInfo> blacklist, Func<object, IDictionary<string, TagMetadata>> metadataResolver, char separator)
        {
            this.blacklist = blacklist;
            this.metadataResolver = metadataResolver;
            this.separator = separator;
        }

        /// <summary>
        /// Starts the schema of one data object, with the tags the host program documents for it.
        /// </summary>
        public TableBinder Context(object data)
        {
            XElement element = new XElement(DataName);
            root.Add(element);
            if (data != null)
                element.SetAttributeValue(TypeAttribute, data.GetType());
            IDictionary<string, TagMetadata> tags = metadataResolver == null ? null : metadataResolver(data);
            if (tags != null)
                foreach (string tag in tags.Keys)
                    element.Add(new XElement(TagName, new XAttribute(NameAttribute, tag)));
            return new Node(this, element);
        }

        public XElement Result()
        {
            return root;
        }

        /// <summary>
        /// Public properties (not indexed, not blacklisted) and fields, for a type bound with no
        /// tags, whose member map the binder did not build.
        /// </summary>
        Dictionary<string, Type> Members(Type type)
        {
            var members = new Dictionary<string, Type>();
            foreach (PropertyInfo property in type.GetProperties())
                if (property.GetIndexParameters().Length == 0 && !blacklist.Any(it => it.Name == property.Name && (it.DeclaringType.IsAssignableFrom(type) || type.IsAssignableFrom(it.DeclaringType))))
                    members[property.Name] = property.PropertyType;
            foreach (FieldInfo field in type.GetFields())
                members[field.Name] = field.FieldType;
            return members;
        }

        /// <summary>
        /// One node of the schema: Object, Table and the fields describe the rows (or the object
        /// itself), DefineType the collection or parent that holds them, AddValue a nested value.
        /// </summary>
        private sealed class Node : TableBinder
        {
            readonly DocumentContext owner;
            readonly XElement element;

            public Node(DocumentContext owner, XElement element)
            {
                this.owner = owner;
                this.element = element;
            }

            static XElement Member(XElement parent, string name, Type type)
            {
                XElement member = parent.Elements(MemberName).FirstOrDefault(it => (string)it.Attribute(NameAttribute) == name);
                if (member == null)
                    parent.Add(member = new XElement(MemberName, new XAttribute(NameAttribute, name)));
                if (type != null && member.Attribute(TypeAttribute) == null)
                    member.SetAttributeValue(TypeAttribute, type);
                return member;
            }

            void Members(XElement parent, Type type, Dictionary<string, Type> properties)
            {
                foreach (KeyValuePair<string, Type> property in properties ?? owner.Members(type))
                    Member(parent, property.Key, property.Value);
            }

            public void Object(Type signature, Dictionary<string, Type> properties)
            {
                Members(element, signature, properties);
            }

            public void IncludeFields(IEnumerable<string> fields)
            {
                foreach (string field in fields)
                    Member(element, field, null);
            }

            /// <summary>
            /// Types the listed fields that the data holds by the value it gives; it is read at once,
            /// since callers retarget both functions to each item in turn.
            /// </summary>
            public void IncludeFieldsWhere(Func<string, bool> filter, Func<string, object> getValue)
            {
                foreach (XElement member in element.Elements(MemberName).Where(it => it.Attribute(TypeAttribute) == null).ToList())
                {
                    string name = (string)member.Attribute(NameAttribute);
                    object value = filter(name) ? getValue(name) : null;
                    if (value != null)
                        member.SetAttributeValue(TypeAttribute, value.GetType());
                }
            }

            public void Table(DataColumnCollection columns)
            {
                foreach (DataColumn column in columns)
                    Member(element, column.ColumnName, column.DataType);
            }

            public void Table(IDataReader reader)
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    Member(element, reader.GetName(i), reader.GetFieldType(i));
            }

            public void DefineType(Type type, Dictionary<string, Type> properties)
            {
                XElement holder = element.Element(OwnerName);
                if (holder == null)
                    element.Add(holder = new XElement(OwnerName, new XAttribute(TypeAttribute, type)));
                Members(holder, type, properties);
            }

            /// <summary>
            /// The nested value is listed under its name as the tag writes it, arguments included.
            /// </summary>
            public TableBinder AddValue(string name, object value, string[] arguments)
            {
                string separator = owner.separator.ToString();
                XElement member = Member(element, arguments == null ? name : name + separator + string.Join(separator, arguments), value == null ? null : value.GetType());
                return new Node(owner, member);
            }
        }
    }
}
