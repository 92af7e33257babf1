// Stand-in for the devices, which this repository does not hold: the CNC controller (its machine
// name comes from the environment variable CNC_MACHINE_NAME; unset means no controller), the
// machine's zoom, and the camera, whose current image is the external one or the snap source's.
using System;
using System.Drawing;

namespace ZENNENEX.Device.Machine
{
    public static class CNCController
    {
        public static bool InitialName(ref string name)
        {
            string machineName = Environment.GetEnvironmentVariable("CNC_MACHINE_NAME");
            if (string.IsNullOrEmpty(machineName))
                return false;
            name = machineName;
            return true;
        }

        /// <summary>
        /// A V20 name is V20-&lt;productType&gt;-&lt;shareOption1&gt;-&lt;shareOption2&gt;, no part empty.
        /// </summary>
        public static bool IsV20Name(string name)
        {
            string[] parts = name.Split('-');
            return parts.Length == 4 && parts[0] == "V20" && Array.IndexOf(parts, "") < 0;
        }

        public static bool GetMachineInfoFromCNCTagV20(string name, out string productType, out string shareOption1, out string shareOption2)
        {
            productType = shareOption1 = shareOption2 = string.Empty;
            if (!IsV20Name(name))
                return false;
            string[] parts = name.Split('-');
            productType = parts[1];
            shareOption1 = parts[2];
            shareOption2 = parts[3];
            return true;
        }
    }

    public class MachineManager
    {
        public static readonly MachineManager Instance = new MachineManager();

        public int CurZoom { get; set; }
    }
}

namespace ZENNENEX.Device.Camera
{
    public interface ISnapExternal
    {
        Bitmap GetCurrentImage();
    }

    public class CameraManager
    {
        public static readonly CameraManager Instance = new CameraManager();

        public Bitmap ExternalImage { get; set; }
        public ISnapExternal SnapExternal { get; set; }

        public Bitmap CurrentImage
        {
            get { return ExternalImage ?? SnapExternal?.GetCurrentImage(); }
        }

        public Size ImageSize
        {
            get { return CurrentImage?.Size ?? Size.Empty; }
        }
    }
}
