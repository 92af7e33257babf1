// Stand-in for the frame application's globals, settings, authority client and licence dongle,
// which this repository does not hold. The bound product type is kept in Config\Authority.config
// beside the assembly; the folder ProductStore\<productType> beside it stands for the authority
// server's store. There is no server and no dongle: nothing connects, no module is granted, and
// the dongle always refuses.
using System;
using System.IO;

namespace ZENNENEX.Vispec.Common
{
    public static class AppGlobel
    {
        public static string AssemblyPath { get; set; }
        public static string CurrentUICultureName { get; set; }
        public static AuthorityAPI AuthorityAPI { get; } = new AuthorityAPI();
        public static SystemSetting SystemSetting { get; } = new SystemSetting();
        public static AboutSetting AboutSetting { get; } = new AboutSetting();
    }

    public class AuthorityAPI
    {
        const string ProductTypeKey = "ProductType=";

        static string ConfigFolder
        {
            get { return Path.Combine(AppGlobel.AssemblyPath, "Config"); }
        }

        public void Connect()
        {
        }

        public void LoadModulesFuncs()
        {
        }

        /// <summary>
        /// loadSucceed is false when the config file is missing, unreadable or has no product type line.
        /// </summary>
        public void LoadConfig(out string productType, out bool loadSucceed)
        {
            productType = string.Empty;
            loadSucceed = false;
            try
            {
                string text = File.ReadAllText(Path.Combine(ConfigFolder, "Authority.config")).Trim();
                loadSucceed = text.StartsWith(ProductTypeKey);
                if (loadSucceed)
                    productType = text.Substring(ProductTypeKey.Length);
            }
            catch (Exception)
            {
            }
        }

        public void SaveConfig(string productType, bool loadSucceed)
        {
            File.WriteAllText(Path.Combine(ConfigFolder, "Authority.config"), ProductTypeKey + productType + Environment.NewLine);
        }

        public void DownloadProductConfigs(string productType)
        {
            string store = Path.Combine(AppGlobel.AssemblyPath, "ProductStore", productType);
            if (!Directory.Exists(store))
                return;
            foreach (string file in Directory.GetFiles(store))
                File.Copy(file, Path.Combine(ConfigFolder, Path.GetFileName(file)), true);
        }
    }

    public class SystemSetting
    {
        public string LastLoadImageFilePath { get; set; }

        public void Load()
        {
        }
    }

    public class AboutSetting
    {
        public void LoadConfig()
        {
        }
    }

    public static class UserBehavoir
    {
        public static bool InitVMHasp(bool login)
        {
            return false;
        }
    }

    public static class Definitions
    {
        public static class FilePath
        {
            public static string Calib
            {
                get { return AppGlobel.AssemblyPath + @"\Data\Calib.data"; }
            }
        }
    }
}
