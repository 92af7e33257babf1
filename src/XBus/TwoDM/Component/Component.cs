using System;
using System.IO;
using ZENNENEX.Vispec.Common;

namespace ZENNENEX.XBus.TwoDM.Component
{
    /// <summary>
    /// Task-input picks need a data binding like extract picks.
    /// </summary>
    public interface ITaskInputReffered
    {
    }

    public static class Utilities
    {
        /// <summary>
        /// AssemblyPath is the container assembly's original folder, also when a runner loads a shadow copy.
        /// </summary>
        public static void InitilizeEnvironment()
        {
            AppGlobel.AssemblyPath = Path.GetDirectoryName(new Uri(typeof(Utilities).Assembly.CodeBase).LocalPath);
        }
    }

    public static class CurrentState
    {
        public static string CurrentCalibFile { get; set; }
        public static string CurrentPrimID { get; set; }

        /// <summary>
        /// A missing, unreadable or empty file fails with a message that names it.
        /// </summary>
        public static bool InitializeCalib(string path, out string errmsg)
        {
            errmsg = string.Empty;
            try
            {
                if (File.ReadAllText(path).Trim().Length == 0)
                {
                    errmsg = string.Format("标定文件为空:{0}", path);
                    return false;
                }
            }
            catch (Exception ex)
            {
                errmsg = string.Format("标定文件读取失败:{0} ({1})", path, ex.Message);
                return false;
            }
            CurrentCalibFile = path;
            return true;
        }
    }
}
