/*
 * xUnit tests that seed a small set of account-system rows before each test, run the installer
 * plug-ins the way the deployment does, and read the changed columns back as comma-joined strings.
 * The constructor and Dispose both wipe the same tables, so each test starts from the seed alone.
 * Because every test writes to the one shared database, parallel runs are switched off for the
 * assembly.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Installer.PlugIn.IOS;
using Kingdee.K3.SCM.Installer.PlugIn.PUR;
using Xunit;

// 各测试共用 stubs/db.sh 启动的数据库
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kingdee.K3.SCM.Installer.PlugIn.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Runs before seeding as well as in Dispose, so rows left by a run that stopped midway
        /// cannot collide with the seed's keys.
        /// </summary>
        private const string DeleteAll = @"
            DELETE FROM T_BAS_SYSPARAMETER; DELETE FROM T_IOS_SETTLERELATIONSET; DELETE FROM T_PUR_MRBFIN;
            DELETE FROM T_FA_ACCTPOLICY; DELETE FROM T_ORG_ACCOUNTSYSTEM; DELETE FROM T_ORG_ACCTSYSENTRY; DELETE FROM T_ORG_ACCTSYSDETAIL;";

        private readonly Context context = new Context();

        /// <summary>
        /// 默认核算体系 1：主组织 100（下挂组织 101）的默认会计政策 7，本位币 3、汇率类型 4；
        /// 非默认核算体系 2 给组织 100 另一政策 8
        /// </summary>
        public InstallerTests()
        {
            // xUnit builds a new instance for each test, so this seed is rewritten before every
            // test. System 2, which is not the default, gives org 100 policy 8 (currency 9), so a
            // lookup that ignored the default flag would show 9 instead of 3.
            DBUtils.Execute(context, DeleteAll + @"
                INSERT INTO T_ORG_ACCOUNTSYSTEM VALUES (2, 'C', 'A', '0'), (1, 'C', 'A', '1');
                INSERT INTO T_ORG_ACCTSYSENTRY VALUES (20, 2, 100, 1, 8), (10, 1, 100, 1, 7);
                INSERT INTO T_ORG_ACCTSYSDETAIL VALUES (10, 101);
                INSERT INTO T_FA_ACCTPOLICY VALUES (8, 9, 9), (7, 3, 4);");
        }

        /// <summary>
        /// 不给启动留下测试数据
        /// </summary>
        public void Dispose()
        {
            DBUtils.Execute(context, DeleteAll);
        }

        /// <summary>
        /// 如部署程序一样调用插件
        /// </summary>
        private void Install(AbstractKDInstaller installer)
        {
            installer.Context = context;
            installer.OnPostInstall(null, installer);
        }

        private string Read(string sql)
        {
            // Each query must alias its column as v; rows join in query order, so the expected
            // strings depend on each query's ORDER BY.
            return string.Join(",", DBUtils.ExecuteDynamicObject(context, sql).Select(row => row["v"]));
        }

        /// <summary>
        /// Settle rows 1, 2 and 3 start as NULL, blank and '0'. With true, the NULL and blank rows
        /// become '1' and '0' stays, giving "1,1,0". With false, nothing changes: NULL shows as 'N'
        /// through the COALESCE, the blank stays a space, giving "N, ,0".
        /// </summary>
        [Theory]
        [InlineData("true", "1,1,0")]
        [InlineData("false", "N, ,0")]
        public void IOSUpdatorMarksBlankTaxInCostOnlyWhenTheParameterIsTrue(string taxInCost, string expected)
        {
            // The parameter reaches the plug-in as XML, which the serializer stub turns into a
            // string property named TaxInCost.
            DBUtils.Execute(context, "INSERT INTO T_BAS_SYSPARAMETER VALUES (1, 0, 'IOS_SystemParameter', '<IOS_SystemParameter><TaxInCost>"
                + taxInCost + "</TaxInCost></IOS_SystemParameter>'); INSERT INTO T_IOS_SETTLERELATIONSET VALUES (1, NULL), (2, ' '), (3, '0');");

            Install(new IOSUpdator());

            Assert.Equal(expected, Read("SELECT COALESCE(FTAXINCOST, 'N') AS v FROM T_IOS_SETTLERELATIONSET ORDER BY FID"));
        }

        [Fact]
        public void RepairFillsZeroLocalCurrencyFromTheSettleOrgsDefaultPolicy()
        {
            // Columns are row id, settle org and local currency. Row 1 (org 101, under main org
            // 100) and row 2 (org 100) get currency 3 from default policy 7. Org 200 has no
            // policy, so row 3 stays 0. Row 4 is already non-zero and keeps 5: expected "3,3,0,5".
            DBUtils.Execute(context, "INSERT INTO T_PUR_MRBFIN VALUES (1, 101, 0), (2, 100, 0), (3, 200, 0), (4, 100, 5)");

            Install(new PurchaseReturnLocalCurrRepairInstaller());

            Assert.Equal("3,3,0,5", Read("SELECT FLOCALCURRID AS v FROM T_PUR_MRBFIN ORDER BY FID"));
        }

        [Fact]
        public void LookupsGiveTheDefaultPolicysCurrencyAndSkipInvalidOrgIds()
        {
            // Org 101 is found only through the detail row under main org 100, then policy 7 gives
            // currency 3 and rate type 4; the asserts expect long values back.
            var currency = PurchaseReturnLocalCurrRepairInstaller.GetDefCurrencyAndExchangeTypeByBizOrgID(context, 101);
            Assert.Equal(3L, currency["FCyForID"]);
            Assert.Equal(4L, currency["FRateType"]);

            // The "x" in the list is skipped, and only the default system 1 is searched, so org
            // 100 yields policy 7 alone and not system 2's policy 8.
            DynamicObjectCollection policies = PurchaseReturnLocalCurrRepairInstaller.GetDefaultAccountPolicyIds(context, 1, "x, 100");
            Assert.Equal(7L, Convert.ToInt64(Assert.Single(policies)["FACCTPOLICYID"]));
            // A system id of 0, or a list with no valid org id, gives null rather than an empty
            // collection.
            Assert.Null(PurchaseReturnLocalCurrRepairInstaller.GetDefaultAccountPolicyIds(context, 0, "100"));
            Assert.Null(PurchaseReturnLocalCurrRepairInstaller.GetDefaultAccountPolicyIds(context, 1, "x,"));
        }
    }
}
