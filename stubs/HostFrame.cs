// Stand-in for the frame application's main form, which this repository does not hold: it only
// holds the camera panel and the task panel and finds their public methods by name.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using ZENNENEX.HostFrame.Extension;
using ZENNENEX.Vispec.View;

namespace ZENNENEX.HostFrame
{
    public class MainForm : Form
    {
        public MainForm(bool standalone, Dictionary<string, Parameter> parameters, Func<Dictionary<string, Parameter>, bool> parametersChanged)
        {
            Controls.Add(new CameraPanel { Dock = DockStyle.Fill });
            Controls.Add(new TaskPanel { Dock = DockStyle.Left, Width = 240 });
        }

        /// <summary>
        /// Returns null when no panel is of that type or the panel has no public method of that name.
        /// </summary>
        public FrameMethod GetFrameMethod(string methodName, string panelTypeFullName)
        {
            foreach (Control panel in Controls)
            {
                if (panel.GetType().FullName == panelTypeFullName)
                {
                    MethodInfo method = panel.GetType().GetMethod(methodName);
                    return method == null ? null : new FrameMethod(panel, method);
                }
            }
            return null;
        }
    }
}

namespace ZENNENEX.HostFrame.Extension
{
    public class Parameter
    {
    }

    public class FrameMethod
    {
        readonly object _panel;
        readonly MethodInfo _method;

        public FrameMethod(object panel, MethodInfo method)
        {
            _panel = panel;
            _method = method;
        }

        public object Invoke(params object[] args)
        {
            return _method.Invoke(_panel, args);
        }
    }
}
