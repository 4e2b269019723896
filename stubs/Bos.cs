// Stand-in for Kingdee's BOS platform (the K/3 Cloud host): only the members the installer plug-ins call.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS
{
    /// <summary>
    /// 上下文：指向账套数据库（设置 KD_CONNECTION，默认为 stubs/db.sh 启动的数据库）
    /// </summary>
    public class Context
    {
        public string ConnectionString { get; set; } =
            Environment.GetEnvironmentVariable("KD_CONNECTION") ?? "Host=/tmp;Username=postgres;Database=k3cloud";
    }

    public enum KDDbType
    {
        Int64,
        udt_inttable
    }

    public enum SubSystemType
    {
        SC
    }
}

namespace Kingdee.BOS.Install.Core
{
    /// <summary>
    /// 部署程序加载的安装插件基类
    /// </summary>
    public abstract class AbstractKDInstaller
    {
        public Context Context { get; set; }

        public virtual void OnPostInstall(object s, AbstractKDInstaller e)
        {
        }
    }
}

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Info(string category, string message)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} INFO [{1}] {2}", DateTime.Now, category, message);
        }
    }
}

namespace Kingdee.BOS.Resource
{
    public static class ResManager
    {
        /// <summary>
        /// Returns the given text unchanged, ignoring id, subsystem and args, whereas the
        /// platform's resource manager looks the string up by id for the current language.
        /// </summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem, object[] args)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return string.IsNullOrWhiteSpace(Convert.ToString(value));
        }
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object>
    {
    }
}
