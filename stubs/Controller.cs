// Stand-in for the frame application's task controller, which this repository does not hold: a
// run hands each prim the captured image (no measurement is rebuilt) and then reports the stop.
using System;
using System.Drawing;
using ZENNENEX.Device.Camera;
using ZENNENEX.Vispec.Component;
using ZENNENEX.Vispec.Core;

namespace ZENNENEX.Vispec.Controller
{
    public delegate void TaskEventHandler(object sender, TaskEventArgs e);

    public class TaskEventArgs : EventArgs
    {
    }

    public class TaskManager
    {
        public static readonly TaskManager Instance = new TaskManager();

        bool _running;

        public bool MultiThread { get; set; }
        public VMTask Task { get; set; } = new VMTask();

        public event TaskEventHandler TaskStopped;

        /// <summary>
        /// Runs on the caller's thread; a Stop from a prim ends the run before the next prim.
        /// </summary>
        public void Start()
        {
            _running = true;
            foreach (VMPrim prim in Task.Prims)
            {
                if (!_running)
                    return;
                prim.Image = CaptureImageManager.Instance.Capture();
            }
            Stop();
        }

        public void Stop()
        {
            if (!_running)
                return;
            _running = false;
            TaskStopped?.Invoke(this, new TaskEventArgs());
        }
    }

    public class CaptureImageManager
    {
        public static CaptureImageManager Instance { get; set; } = new CaptureImageManager();

        public virtual Bitmap Capture()
        {
            return CameraManager.Instance.CurrentImage;
        }
    }
}
