using System;
using System.Collections.Generic;
using System.Data;

namespace Templating
{
    /// <summary>
    /// Receives the shape of the data that is processed and the values bound to tags.
    /// </summary>
    internal interface TableBinder
    {
        void Object(Type signature, Dictionary<string, Type> properties);

        void IncludeFields(IEnumerable<string> fields);

        void IncludeFieldsWhere(Func<string, bool> filter, Func<string, object> getValue);

        void Table(DataColumnCollection columns);

        void Table(IDataReader reader);

        void DefineType(Type type, Dictionary<string, Type> properties);

        TableBinder AddValue(string name, object value, string[] arguments);
    }
}
