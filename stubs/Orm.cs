// Stand-in for Kingdee's BOS platform: its dynamic data entities, a row whose properties are found ignoring case.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObjectType DynamicObjectType
        {
            get { return new DynamicObjectType(values.Keys); }
        }

        public object this[string name]
        {
            get { return values[name]; }
            set { values[name] = value; }
        }
    }

    public class DynamicObjectType
    {
        public DynamicObjectType(ICollection<string> properties)
        {
            Properties = properties;
        }

        public ICollection<string> Properties { get; }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    // 插件引用此命名空间而不调用其中成员，类型仅使其存在
    internal static class NamespaceMarker
    {
    }
}
