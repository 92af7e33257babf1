/*
 * Compares the product type stored in the authority config with the one read from the machine
 * controller's name. When they differ, it downloads that product's configs and saves the new type.
 * Nothing changes if the config fails to load or the name is not a V20 name.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Design;


using ZENNENEX.Vispec.Common;
using ZENNENEX.Device.Machine;

namespace ZENNENEX.Vispec.Main
{
    internal static class CommonHelper
    {
        public static void AutoBindProductType()
        {
            string oldProductType, productType;
            bool loadSucceed;
            AppGlobel.AuthorityAPI.LoadConfig(out productType, out loadSucceed);
            oldProductType = productType;
            if (loadSucceed)
            {
                string machineFullName = "";
                string shareOption1, shareOption2;
                if (CNCController.InitialName(ref machineFullName) && CNCController.IsV20Name(machineFullName) && CNCController.GetMachineInfoFromCNCTagV20(machineFullName, out productType, out shareOption1, out shareOption2))
                {
                    // For example, "vmq" in any case with option "300" becomes "VMQPlus", while
                    // "VMQ" with option "100" keeps its text.
                    if (productType.ToLower() == "vmq" && shareOption1 != "100" && shareOption1 != "200")
                        productType = "VMQPlus";
                    if (!string.IsNullOrEmpty(productType) && oldProductType != productType)
                    {
                        AppGlobel.AuthorityAPI.DownloadProductConfigs(productType);
                        AppGlobel.AuthorityAPI.SaveConfig(productType, loadSucceed);
                    }
                }
            }
        }
    }
}
