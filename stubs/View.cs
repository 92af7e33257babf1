// Stand-in for the frame application's camera and task panels, which this repository does not
// hold: the camera panel paints the camera's current image, the task panel lists the task's prims.
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using ZENNENEX.Device.Camera;
using ZENNENEX.Vispec.Controller;
using ZENNENEX.Vispec.Core;

namespace ZENNENEX.Vispec.View
{
    public class CameraPanel : Panel
    {
        public Size ImageSize { get; private set; }
        public bool AlwaysDrawAll { get; private set; }

        public CameraPanel()
        {
            DoubleBuffered = true;
        }

        public void SetImageSize(Size size)
        {
            ImageSize = size;
            Invalidate();
        }

        public void SetAlwaysDrawAll(bool drawAll)
        {
            AlwaysDrawAll = drawAll;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Bitmap image = CameraManager.Instance.CurrentImage;
            if (AlwaysDrawAll && image != null)
                e.Graphics.DrawImage(image, new Rectangle(Point.Empty, ImageSize));
        }
    }

    public class TaskPanel : Panel
    {
        public readonly ToolStrip TaskFileStrip = new ToolStrip();
        public readonly ListBox PrimList = new ListBox { Dock = DockStyle.Fill };

        public TaskPanel()
        {
            TaskFileStrip.Items.Add("New", null, (sender, e) => NewTask());
            Controls.Add(PrimList);
            Controls.Add(TaskFileStrip);
        }

        public void LoadTaskContent(string taskGroupXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(taskGroupXml);
            ShowTask(VMTask.Read(doc.SelectSingleNode("/TaskGroup/Tasks/Task")));
        }

        public void NewTask()
        {
            ShowTask(new VMTask());
        }

        public void StopTask()
        {
            TaskManager.Instance.Stop();
        }

        public void SetTaskFileOperatorVisible(bool visible)
        {
            TaskFileStrip.Visible = visible;
        }

        void ShowTask(VMTask task)
        {
            TaskManager.Instance.Task = task;
            PrimList.Items.Clear();
            PrimList.Items.AddRange(task.Prims.ToArray());
        }
    }
}
