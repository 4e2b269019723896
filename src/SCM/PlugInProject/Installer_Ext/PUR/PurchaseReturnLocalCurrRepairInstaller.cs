/*
 * After installation, this repairs purchase return finance rows whose FLOCALCURRID is 0, writing a
 * start log and an end log around the work. RepairLocalCurrId groups those rows by settlement
 * organization and looks up one currency per organization through a chain of calls. The chain goes
 * from the default accounting system, to the organization's main accounting organization, to that
 * organization's default accounting policy, and finally to the policy's currency and rate type.
 * The public static helpers treat an accounting system id of 0 as a request for the default
 * system. Organizations for which the chain ends in a null result keep their zero currency.
 */
namespace Kingdee.K3.SCM.Installer.PlugIn.PUR
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using Kingdee.BOS;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.JSON;
    using Kingdee.BOS.Log;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.Orm.Metadata.DataEntity;
    using Kingdee.BOS.Resource;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Util;
    using Kingdee.BOS.Contracts;
    using System.ComponentModel;
    using Kingdee.BOS.Install.Core;

    /// <summary>
    /// 采购退料单本位币修复
    /// </summary>
    [Description("采购退料单补丁安装时修复本位币插件")]
    public class PurchaseReturnLocalCurrRepairInstaller : AbstractKDInstaller
    {
        /// <summary>
        /// 安装后操作
        /// </summary>
        public override void OnPostInstall(object s, AbstractKDInstaller e)
        {
            Logger.Info("SCM", ResManager.LoadKDString(" 采购退料单本位币修复程序开始执行", "00444194030007596", SubSystemType.SC, new object[0]));
            this.RepairLocalCurrId(e.Context);
            Logger.Info("SCM", ResManager.LoadKDString(" 采购退料单本位币修复程序结束执行", "00444194030007597", SubSystemType.SC, new object[0]));
        }

        /// <summary>
        /// 修复本位币Id
        /// </summary>
        private void RepairLocalCurrId(Context context)
        {
            string strSql = " select FID, FSETTLEORGID from  T_PUR_MRBFIN where FLOCALCURRID = 0; ";
            // This reads only the rows still lacking a local currency, so rows that were already
            // repaired are not read again.
            var dynamicObjectCollection = DBUtils.ExecuteDynamicObject(context, strSql);
            if (dynamicObjectCollection != null && dynamicObjectCollection.Count > 0)
            {
                // The @FID value is matched against T1 through fn_StrSplit, so all IDs of one
                // organization are updated by a single statement.
                string strSqlUpad = @" update T_PUR_MRBFIN as T1 set FLOCALCURRID = @FLOCALCURRID where exists (select 1 from table(fn_StrSplit(@FID,',',1)) T2 where T2.FID = T1.FID); ";
                // The rows are grouped by settlement organization. For example, (FID 11, org 1),
                // (FID 12, org 1) and (FID 13, org 2) give the groups 1→[11,12] and 2→[13], so one
                // lookup and one update run for each organization.
                var group = dynamicObjectCollection.ToLookup(p => Convert.ToInt64(p["FSETTLEORGID"]), p => Convert.ToInt64(p["FID"]));
                foreach (var item in group)
                {
                    long localCurrid = 0;
                    var localCurrDic = PurchaseReturnLocalCurrRepairInstaller.GetDefCurrencyAndExchangeTypeByBizOrgID(context, item.Key);
                    // A null result means the policy has no row, and that organization's rows are
                    // left at 0 instead of being written.
                    if (localCurrDic != null)
                    {
                        localCurrid = Convert.ToInt64(localCurrDic["FCyForID"]);
                        var sqlParam = new List<SqlParam>();
                        sqlParam.Add(new SqlParam("@FLOCALCURRID", KDDbType.Int64, localCurrid));
                        sqlParam.Add(new SqlParam("@FID", KDDbType.udt_inttable, item.ToArray()));
                        DBUtils.Execute(context, strSqlUpad, sqlParam);
                    }
                }
            }
        }

        /// <summary>
        /// 获取默认会计组织单位的记账本位币及汇率类型
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="subOrgId">会计主体组织ID</param>
        /// <param name="acctSystemId">会计核算体系ID</param>
        /// <returns>返回单位的记账本位币及汇率类型</returns>
        public static JSONObject GetDefCurrencyAndExchangeTypeByBizOrgID(Context ctx, long subOrgId, long acctSystemId = 0)
        {
            // An acctSystemId of 0, which is the default argument, makes the method look up the
            // default accounting system first.
            if (acctSystemId == 0)
            {
                acctSystemId = GetDefaultAccountSystemID(ctx);
            }

            // The policy id may come back as 0 when no system or organization was found, and the
            // policy query below then decides the result.
            long defAcctPolicyId = GetDefaultAcctPolicyIdBySubOrgId(ctx, subOrgId, acctSystemId);

            return GetRateTypeAndCurrByPolicy(ctx, defAcctPolicyId);
        }
        /// <summary>
        /// 根据所给会计政策Id获取本位币币别Id及汇率类型
        /// </summary>
        /// <param name="ctx">登录上下文信息</param>
        /// <param name="acctPolicyId">会计政策Id</param>
        /// <returns>new JSONObject字段含义：1.FCyForID-单位的本位币币别ID 2.FRateType-单位的本位币币别id的汇率类型 </returns>
        public static JSONObject GetRateTypeAndCurrByPolicy(Context ctx, long acctPolicyId)
        {
            long cyForId = 0;
            long rateTypeId = 0;

            List<SqlParam> lstFilter = new List<SqlParam>();
            lstFilter.Add(new SqlParam("@AcctPolicyId", KDDbType.Int64, acctPolicyId));
            string strSql = string.Format("SELECT FRATETYPEID,FCURRENCYID FROM {0} WHERE FACCTPOLICYID=@AcctPolicyId ", "T_FA_ACCTPOLICY");
            DynamicObjectCollection dyc = DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, lstFilter.ToArray());
            // When the policy has no row, null is returned and callers must check for it.
            // Otherwise the first row's currency and rate type are returned under the keys
            // FCyForID and FRateType.
            if (dyc == null || dyc.Count == 0)
            {
                return null;
            }

            cyForId = Convert.ToInt64(dyc[0]["FCURRENCYID"]);
            rateTypeId = Convert.ToInt64(dyc[0]["FRATETYPEID"]);
            JSONObject json = new JSONObject();
            json.Add("FCyForID", cyForId);
            json.Add("FRateType", rateTypeId);
            return json;
        }


        /// <summary>
        /// 根据会计主体组织ID获取默认会计政策ID
        /// </summary>
        /// <param name="ctx">上下文环境</param>
        /// <param name="subOrgId">会计主体组织ID</param>
        /// <param name="acctSystemId">会计核算体系ID</param>
        /// <returns>会计政策ID</returns>
        public static long GetDefaultAcctPolicyIdBySubOrgId(Context ctx, long subOrgId, long acctSystemId = 0)
        {
            // The same zero fallback is applied here, so the two lookups below use one resolved
            // accounting system.
            if (acctSystemId == 0)
            {
                acctSystemId = GetDefaultAccountSystemID(ctx);
            }

            //先获取核算体系下面的财务核算主体
            long acctOrgId = GetMainOrgIDBySubOrgID(ctx, acctSystemId, subOrgId);
            //再根据财务核算主体获取会计政策
            long defAcctPolicyId = GetDefaultAccountPolicyID(ctx, acctOrgId, acctSystemId);

            return defAcctPolicyId;
        }



        /// <summary>
        /// 获取默认会计核算体系
        /// </summary>
        /// <param name="ctx">上下文环境</param>
        /// <returns>会计核算体系ID</returns>
        public static long GetDefaultAccountSystemID(Context ctx)
        {
            // Only a system with document status 'C', forbid status 'A' and FIsDefault '1'
            // qualifies.
            string strSql = string.Format("SELECT FACCTSYSTEMID from {0} WHERE FDocumentStatus='C' AND FForbidStatus='A' AND FIsDefault='1'", "T_ORG_ACCOUNTSYSTEM");

            // 默认先取查询到的第一条数据。
            return DBUtils.ExecuteScalar<long>(ctx, strSql, 0L, null);
        }

        /// <summary>
        /// 根据会计核算体系ID和会计主体组织ID获取对应的财务组织ID
        /// </summary>
        /// <param name="ctx">上下文环境</param>
        /// <param name="acctSystemID">会计核算体系ID</param>
        /// <param name="subOrgID">会计主体组织ID</param>
        /// <returns>财务组织ID</returns>
        public static long GetMainOrgIDBySubOrgID(Context ctx, long acctSystemID, long subOrgID)
        {
            StringBuilder strSql = new StringBuilder();

            // The first branch handles an organization listed as a sub-organization in the detail
            // of an entry with FACOUNTTYPE 1, and it returns that entry's main organization.
            strSql.AppendFormat(@" SELECT T1.FMainOrgID 
                                       FROM {0} T1 
                                       INNER JOIN {1} T2 ON T2.FEntryID=T1.FEntryID 
                                       INNER JOIN {2} T3 ON T3.FAcctSystemID=T1.FAcctSystemID 
                                       WHERE T3.FForbidStatus='A' AND T1.FACOUNTTYPE=1 AND T2.FSubOrgID = @FSubOrgID 
                                       and T3.FDocumentStatus='C' AND T3.FAcctSystemID = @FAcctSystemID",
                                    "T_ORG_ACCTSYSENTRY", "T_ORG_ACCTSYSDETAIL", "T_ORG_ACCOUNTSYSTEM");
            //对会计核算体系的账簿类型做出判断(1.账簿类型是财务核算主体为0，则取本身的组织ID
            //2.账簿类型为财务核算主体(FAcountType = 1)--> 取取组织对应的组织ID 3.取组织中的主账套属性 为1的进行返回)
            strSql.AppendLine(" UNION ");

            // The second branch handles an organization that is itself the main organization of
            // such an entry, and it returns its own id. UNION removes the duplicate when both
            // branches match.
            strSql.AppendFormat(@" SELECT T1.FMainOrgID 
                                       FROM {0} T1 
                                       INNER JOIN {1} T2 ON T2.FAcctSystemID = T1.FAcctSystemID 
                                       WHERE T2.FForbidStatus='A' AND T2.FDocumentStatus='C' AND T1.FACOUNTTYPE = 1  
                                       AND T1.FMainOrgID= @FMainOrgID AND T2.FAcctSystemID = @FAccountSystemID ",
            "T_ORG_ACCTSYSENTRY", "T_ORG_ACCOUNTSYSTEM");

            // subOrgID and acctSystemID are each bound twice under different names, one pair for
            // each UNION branch.
            return DBUtils.ExecuteScalar(ctx, strSql.ToString(), 0L, new SqlParam("@FSubOrgID", KDDbType.Int64, subOrgID)
                                                                            , new SqlParam("@FAcctSystemID", KDDbType.Int64, acctSystemID)
                                                                            , new SqlParam("@FMainOrgID", KDDbType.Int64, subOrgID)
                                                                            , new SqlParam("@FAccountSystemID", KDDbType.Int64, acctSystemID));
        }

        /// <summary>
        /// 根据财务核算体系ID和财务组织ID查询相关会计政策ID
        /// </summary>
        /// <param name="ctx">上下文环境</param>
        /// <param name="acctOrgId">财务组织ID</param>
        /// <param name="acctSystemId">财务核算体系ID</param>
        /// <returns>会计政策ID</returns>
        public static long GetDefaultAccountPolicyID(Context ctx, long acctOrgId, long acctSystemId = 0)
        {
            if (acctSystemId == 0)
            {
                acctSystemId = GetDefaultAccountSystemID(ctx);
            }

            // The single organization id is passed as a one-element comma list, so the batch query
            // also serves this single case.
            DynamicObjectCollection dyc = GetDefaultAccountPolicyIds(ctx, acctSystemId, acctOrgId.ToString());

            if (dyc == null || dyc.Count == 0)
            {
                return 0L;
            }

            // Only the first returned row is used, which is the policy from the FDEFACCTPOLICY
            // column aliased as FACCTPOLICYID.
            long defAccPolicyId = Convert.ToInt64(dyc[0]["FACCTPOLICYID"]);

            return defAccPolicyId;
        }

        /// <summary>
        /// 批量获取账簿默认的会计政策
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="acctSystemId">账簿Id</param>
        /// <param name="acctOrgIds">财务核算主体</param>
        /// <returns>会计政策集合,执行Select方法可提取每一列的值</returns>
        public static DynamicObjectCollection GetDefaultAccountPolicyIds(Context ctx, long acctSystemId, string acctOrgIds)
        {
            // A zero system id or an empty id list returns null without running a query.
            if (acctSystemId == 0 || string.IsNullOrEmpty(acctOrgIds))
            {
                return null;
            }

            List<long> orgIds = new List<long>();
            // Each comma-separated piece is trimmed and parsed, and pieces that are not valid
            // longs are dropped. For example, "5, x,7" gives [5,7].
            foreach (string orgId in acctOrgIds.Split(','))
            {
                long id;
                if (long.TryParse(orgId.Trim(), out id))
                {
                    orgIds.Add(id);
                }
            }
            // If every piece fails to parse, null is returned, just as for an empty list.
            if (orgIds.Count == 0)
            {
                return null;
            }

            StringBuilder sqlSb = new StringBuilder();
            sqlSb.AppendLine(" select T1.FACCTSYSTEMID,t2.FMAINORGID as FACCTORGID,t2.FDEFACCTPOLICY as FACCTPOLICYID");
            sqlSb.AppendFormat(" from {0} t1", "T_ORG_ACCOUNTSYSTEM");
            sqlSb.AppendFormat(" inner join {0} t2 on t2.FACCTSYSTEMID=t1.FACCTSYSTEMID", "T_ORG_ACCTSYSENTRY");
            // Only the numeric system id and the parsed long values are formatted into the SQL
            // text, so the IN list holds nothing but numbers and commas.
            sqlSb.AppendFormat(" where t1.FACCTSYSTEMID={0} and t2.FMAINORGID in ({1}) ", acctSystemId, string.Join(",", orgIds));
            DynamicObjectCollection dyc = DBUtils.ExecuteDynamicObject(ctx, sqlSb.ToString());

            return dyc;
        }
    }
}
