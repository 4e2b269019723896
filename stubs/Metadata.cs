// Stand-in for Kingdee's BOS platform: form metadata and the Dcxml serializer of system parameters.
using System.Globalization;
using System.Xml.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IMetaDataService
    {
        object Load(Context ctx, string formId, bool isShowing);
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class BusinessInfo
    {
    }

    public class FormMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    // 插件引用此命名空间而不调用其中成员，类型仅使其存在
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        public static T GetService<T>()
        {
            // Any T other than IMetaDataService or object throws InvalidCastException here,
            // whereas the platform returns the service registered for T.
            return (T)(object)new MetaDataService();
        }

        /// <summary>
        /// 表单元数据：宿主的元数据库不在，给出空的业务信息
        /// </summary>
        private class MetaDataService : IMetaDataService
        {
            public object Load(Context ctx, string formId, bool isShowing)
            {
                return new FormMetadata { BusinessInfo = new BusinessInfo() };
            }
        }
    }
}

namespace Kingdee.BOS.Serialization
{
    public class DcxmlBinder
    {
        public CultureInfo Culture { get; set; }
    }

    public class DynamicObjectDcxmlBinder : DcxmlBinder
    {
        public DynamicObjectDcxmlBinder(BusinessInfo info)
        {
        }
    }

    public class DcxmlSerializer
    {
        public DcxmlSerializer(DcxmlBinder binder)
        {
        }

        /// <summary>
        /// 根元素下每个子元素为一个属性，如 &lt;IOS_SystemParameter&gt;&lt;TaxInCost&gt;true&lt;/TaxInCost&gt;&lt;/IOS_SystemParameter&gt;
        /// </summary>
        public object DeserializeFromString(string xml, object entity)
        {
            DynamicObject result = new DynamicObject();
            foreach (XElement element in XDocument.Parse(xml).Root.Elements())
            {
                result[element.Name.LocalName] = element.Value;
            }
            return result;
        }
    }
}
