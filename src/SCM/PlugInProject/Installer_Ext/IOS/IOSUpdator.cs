/*
 * After installation, this reads the TaxInCost entry from the stored IOS_SystemParameter system
 * parameters. When that entry is the text true in any letter case, it sets FTAXINCOST to '1' on
 * settlement relation rows that have no value. GetParametersByKey loads the form metadata for the
 * category and uses it to deserialize the organization-0 parameter XML into a dynamic object. It
 * then returns the named property as a string, or an empty string when there is no row, no XML or
 * no such property.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Serialization;


namespace Kingdee.K3.SCM.Installer.PlugIn.IOS
{
    /// <summary>
    /// 开账升级插件，一揽子部署
    /// </summary>
    public class IOSUpdator : AbstractKDInstaller
    {
        /// <summary>
        /// 一揽子安装数据库收尾程序
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void OnPostInstall(object s, AbstractKDInstaller e)
        {
            string TaxInCost = GetParametersByKey(e.Context, "IOS_SystemParameter", "TaxInCost");

            // A missing parameter comes back as an empty string, which does not match, so in that
            // case nothing is updated.
            if (StringUtils.EqualsIgnoreCase(TaxInCost, "true"))
            {
                // Only rows whose FTAXINCOST is null or blank are changed, so values already set
                // are kept and running the installer again changes nothing more.
                string updateSql = "UPDATE T_IOS_SETTLERELATIONSET SET FTAXINCOST='1' WHERE ISNULL(FTAXINCOST,' ')=' '";
                DBUtils.Execute(e.Context, updateSql);
            }
        }
        /// <summary>
        /// 根据键获取系统参数值
        /// </summary>
        private string GetParametersByKey(Context ctx, string category, string key)
        {
            string returnStr = "";

            IMetaDataService mtdSvr = ServiceHelper.GetService<IMetaDataService>();

            // The category string is used twice: as the metadata form id loaded here and as the
            // FPARAMETEROBJID filter in the query below.
            FormMetadata metaData = (FormMetadata)mtdSvr.Load(ctx, category, true);

            BusinessInfo info = metaData.BusinessInfo;

            DcxmlBinder binder = new DynamicObjectDcxmlBinder(info);

            DcxmlSerializer serializer = new DcxmlSerializer(binder);

            binder.Culture = new CultureInfo(2052);

            // Only the organization-0 parameter row is read, and if several rows match, only the
            // first one returned is used.
            string sql = "select fid, forgid,fparameters from T_BAS_SYSPARAMETER" + " where fparameterobjid=@objId and forgid = 0";

            List<SqlParam> parameterlist = new List<SqlParam>
            {
                new SqlParam("@objId", System.Data.DbType.AnsiString, category)
            };

            System.Data.DataSet dataSet = DBUtils.ExecuteDataSet(ctx, sql, parameterlist);

            if (dataSet.Tables[0].Rows.Count > 0)
            {
                var dataRow = dataSet.Tables[0].Rows[0];
                var dataInfoXml = dataRow["fparameters"];
                DynamicObject updateInfo = null;

                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataInfoXml))
                {
                    updateInfo = (DynamicObject)serializer.DeserializeFromString(dataInfoXml.ToString(), null);
                }
                // Checking the property list keeps returnStr empty when the deserialized type has
                // no such key.
                if (updateInfo != null && updateInfo.DynamicObjectType.Properties.Contains(key))
                {
                    returnStr = Convert.ToString(updateInfo[key]);
                }
            }

            return returnStr;
        }
    }
}
