using System;
using System.Windows.Forms;
using ZENNENEX.XBus.TwoDMContainer;

namespace ZENNENEX.XBus.Host
{
    /// <summary>
    /// The host's part: a window that embeds the container's frame and releases it on close.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form host = new Form { Text = "XBus host" };
            TwoDMSpec spec = new TwoDMSpec();
            // A failed start has already been shown and leaves no frame to embed.
            if (spec.Form == null)
                return;
            host.ClientSize = spec.Form.Size;
            host.Controls.Add(spec.Form);
            host.FormClosing += (sender, e) => spec.MainFormRelease();
            Application.Run(host);
        }
    }
}
