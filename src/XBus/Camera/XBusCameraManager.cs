using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using ZENNENEX.Device.Camera;
using ZENNENEX.Vispec.Controller;

namespace ZENNENEX.XBus.Camera
{
    /// <summary>
    /// The camera's snap source: hands the camera the latest image XBus pushed.
    /// </summary>
    public class XBusCameraManager : ISnapExternal
    {
        public static Bitmap LatestImage { get; private set; }
        public static XBusDataBinding DataBindingWithUI { get; } = new XBusDataBinding();

        public static void PushImageData(string dataName, Bitmap image, double x, double y, double z, int zoom)
        {
            DataBindingWithUI.UpdateData(dataName, new XBusImageData { Image = image, X = x, Y = y, Z = z, Zoom = zoom });
            LatestImage = image;
        }

        public Bitmap GetCurrentImage()
        {
            return LatestImage;
        }
    }

    public class XBusImageCaptureManager : CaptureImageManager
    {
        public override Bitmap Capture()
        {
            return XBusCameraManager.LatestImage;
        }
    }

    /// <summary>
    /// An image pushed by XBus with the stage position and zoom it was taken at.
    /// </summary>
    public class XBusImageData
    {
        public Bitmap Image;
        public double X, Y, Z;
        public int Zoom;
    }

    /// <summary>
    /// The data pushed by the host by name, and the bindings of task picks (by pick ID) to data names.
    /// </summary>
    public class XBusDataBinding
    {
        readonly Dictionary<string, object> _data = new Dictionary<string, object>();
        readonly Dictionary<string, string> _pickBindings = new Dictionary<string, string>();

        public void UpdateData(string name, object value)
        {
            _data[name] = value;
        }

        /// <summary>
        /// Refused while picks are bound to the name, with their IDs in pickNames.
        /// </summary>
        public bool DeleteData(string name, out List<string> pickNames)
        {
            pickNames = _pickBindings.Where(b => b.Value == name).Select(b => b.Key).ToList();
            return pickNames.Count == 0 && _data.Remove(name);
        }

        /// <summary>
        /// Replaces the bindings with the node's &lt;Map Pick="pick ID" Data="data name"/&gt; elements.
        /// </summary>
        public void ReadRefferedDataFromTaskNode(XmlNode node)
        {
            _pickBindings.Clear();
            foreach (XmlElement map in node.SelectNodes("Map"))
                _pickBindings[map.GetAttribute("Pick")] = map.GetAttribute("Data");
        }

        public bool ExistPickBinding(string pickId)
        {
            return _pickBindings.ContainsKey(pickId);
        }

        public void ClearWasteBinding(List<string> pickIds)
        {
            foreach (string pickId in _pickBindings.Keys.Except(pickIds).ToList())
                _pickBindings.Remove(pickId);
        }

        public void Export(XmlWriter writer)
        {
            writer.WriteStartElement("InputMapping");
            foreach (KeyValuePair<string, string> binding in _pickBindings)
            {
                writer.WriteStartElement("Map");
                writer.WriteAttributeString("Pick", binding.Key);
                writer.WriteAttributeString("Data", binding.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
