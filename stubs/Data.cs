// Stand-in for Kingdee's BOS platform: its data layer, running the plug-ins' KSQL on PostgreSQL through Npgsql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Npgsql;

namespace Kingdee.BOS.App.Data
{
    /// <summary>
    /// SQL 参数；Npgsql 由参数值推断其类型（udt_inttable 的 long[] 即 bigint[]）
    /// </summary>
    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            Name = name;
            Value = value;
        }

        public SqlParam(string name, DbType type, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public static class DBUtils
    {
        public static int Execute(Context ctx, string sql, List<SqlParam> paramList = null)
        {
            return Run(ctx, sql, paramList, command => command.ExecuteNonQuery());
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql, List<SqlParam> paramList)
        {
            return Run(ctx, sql, paramList, command =>
            {
                DataSet dataSet = new DataSet();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    dataSet.Tables.Add().Load(reader);
                }
                return dataSet;
            });
        }

        /// <summary>
        /// dataEntityType, keyMapping and commandType are ignored in this stub: the statement
        /// always runs as text, and each row holds every column under its result-set name, with
        /// database NULL turned into null.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object dataEntityType = null,
            object keyMapping = null, CommandType commandType = CommandType.Text, params SqlParam[] paramList)
        {
            return Run(ctx, sql, paramList, command =>
            {
                DynamicObjectCollection rows = new DynamicObjectCollection();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DynamicObject row = new DynamicObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
                return rows;
            });
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paramList)
        {
            object value = Run(ctx, sql, paramList, command => command.ExecuteScalar());
            return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
        }

        private static TResult Run<TResult>(Context ctx, string sql, IEnumerable<SqlParam> paramList, Func<NpgsqlCommand, TResult> run)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ctx.ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(ToPostgreSql(sql), connection))
            {
                foreach (SqlParam param in paramList ?? new SqlParam[0])
                {
                    command.Parameters.AddWithValue(param.Name, param.Value);
                }
                connection.Open();
                return run(command);
            }
        }

        /// <summary>
        /// 只转换这些插件用到而 PostgreSQL 没有的 KSQL
        /// </summary>
        private static string ToPostgreSql(string sql)
        {
            sql = Regex.Replace(sql, @"\bISNULL\(", "COALESCE(", RegexOptions.IgnoreCase);
            // Only the exact form fn_StrSplit(@p,',',1) is rewritten, and the parameter must then
            // be an array for unnest to accept it.
            return Regex.Replace(sql, @"table\(fn_StrSplit\((@\w+),',',1\)\)", "(select unnest($1) as FID)", RegexOptions.IgnoreCase);
        }
    }
}
