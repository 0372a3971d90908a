// Part of the System.DirectoryServices stand-in: an entry's attributes, looked up by name
// regardless of case as ADSI does; a missing attribute reads as a value of null.
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices
{
    public class PropertyCollection
    {
        readonly Dictionary<string, PropertyValueCollection> _properties = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName] =>
            _properties.TryGetValue(propertyName, out var values) ? values : new PropertyValueCollection(new object[0]);

        public bool Contains(string propertyName) => _properties.ContainsKey(propertyName);

        internal void Add(string propertyName, object[] values) => _properties[propertyName] = new PropertyValueCollection(values);
    }

    public class PropertyValueCollection
    {
        readonly object[] _values;

        internal PropertyValueCollection(object[] values)
        {
            _values = values;
        }

        /// <summary>Null without values, the value itself for one, an object[] (never a string[], as in ADSI) for several.</summary>
        public object Value
        {
            get
            {
                if (_values.Length == 0)
                    return null;
                if (_values.Length == 1)
                    return _values[0];
                return _values.ToArray<object>();
            }
        }
    }
}
