/*
 * xUnit tests that drive the TwoDMSpec container the way the host in Program does. Each test opens
 * a HostWindow, which builds the spec, embeds its frame in a shown form, and on disposal releases
 * the spec before closing that form. Results are read back through shared statics
 * (TaskManager.Instance, XBusCameraManager.DataBindingWithUI, CameraManager.Instance,
 * CurrentState, AppGlobel), so tests run one at a time. Files the tests use or create live under
 * the test base directory, and the product-type test restores them when it ends.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Zennenex.XBus.Common;
using ZENNENEX.Device.Camera;
using ZENNENEX.Vispec.Common;
using ZENNENEX.Vispec.Component;
using ZENNENEX.Vispec.Controller;
using ZENNENEX.Vispec.Core;
using ZENNENEX.Vispec.View;
using ZENNENEX.XBus.Camera;
using ZENNENEX.XBus.TwoDM.Component;
using ZENNENEX.XBus.TwoDMContainer;

// TaskManager and XBusCameraManager are shared statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENNENEX.XBus.Tests
{
    public class TwoDMSpecTests
    {
        // Two prims, three picks; p1 and p3 are bound, p2 (a plain pick) needs no binding, "gone" is not in the task.
        const string TaskXml = "<TaskGroup><Tasks><Task>"
            + "<Prim Name='Line1'><Pick ID='p1' Type='ZENNENEX.Vispec.Core.VMPickExtract'/><Pick ID='p2' Type='ZENNENEX.Vispec.Component.VMPick'/></Prim>"
            + "<Prim Name='Circle1'><Pick ID='p3' Type='ZENNENEX.Vispec.Core.VMPickAxisImageMatchBase'/></Prim>"
            + "</Task></Tasks><InputMapping><Map Pick='p1' Data='img'/><Map Pick='p3' Data='img'/><Map Pick='gone' Data='len'/></InputMapping></TaskGroup>";

        /// <summary>
        /// The stubs read Config and ProductStore under AppGlobel.AssemblyPath, while the tests
        /// reach them through this path, so the tests rely on both being the same folder.
        /// </summary>
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A host window with the container's frame inside it, shown as the host shows it.
        /// </summary>
        class HostWindow : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the spec has already started
            /// when its frame is added; unlike Program, no null check is made, because every start
            /// is expected to succeed.
            /// </summary>
            readonly Form _host = new Form();
            public readonly TwoDMSpec Spec = new TwoDMSpec();

            public HostWindow()
            {
                _host.Controls.Add(Spec.Form);
                _host.Show();
            }

            /// <summary>
            /// Single throws unless the frame holds exactly one panel of that type among its direct
            /// controls.
            /// </summary>
            public CameraPanel Camera { get { return Spec.Form.Controls.OfType<CameraPanel>().Single(); } }
            public TaskPanel Tasks { get { return Spec.Form.Controls.OfType<TaskPanel>().Single(); } }

            public void Dispose()
            {
                // Release comes before Close, the order of the host's FormClosing handler;
                // ReleaseDisposesForm has already released once by then, so a second call must not
                // throw.
                Spec.MainFormRelease();
                _host.Close();
            }
        }

        [Fact]
        public void StartEmbedsFrameWithCultureCalibrationAndNoLeftoverImage()
        {
            // Start is expected to delete this leftover, map ZHTW to zh-TW and load
            // Definitions.FilePath.Calib; InitializeCalib refuses a missing or blank file, so
            // Data\Calib.data must hold text.
            string leftover = Path.Combine(BaseDir, "Temporary.bmp");
            File.WriteAllText(leftover, "old");
            XBusConstValue.SystemLanguage.CurrentLanguage = XBusLanguage.ZHTW;
            using (HostWindow window = new HostWindow())
            {
                Assert.True(window.Camera.AlwaysDrawAll);
                Assert.NotNull(window.Tasks);
                Assert.Equal("zh-TW", AppGlobel.CurrentUICultureName);
                Assert.Equal(AppGlobel.AssemblyPath + @"\Data\Calib.data", CurrentState.CurrentCalibFile);
                Assert.False(File.Exists(leftover));
            }
        }

        [Fact]
        public void StartBindsProductTypeFromV20MachineName()
        {
            string config = Path.Combine(BaseDir, "Config", "Authority.config");
            string store = Path.Combine(BaseDir, "ProductStore", "VMQPlus");
            string downloaded = Path.Combine(BaseDir, "Config", "plus.cfg");
            // Each call starts and releases a whole container under the given machine name, then
            // returns the product type written to Authority.config.
            Func<string, string> startWith = machineName =>
            {
                Environment.SetEnvironmentVariable("CNC_MACHINE_NAME", machineName);
                using (new HostWindow())
                {
                }
                return File.ReadAllText(config).Trim();
            };
            Directory.CreateDirectory(store);
            File.WriteAllText(Path.Combine(store, "plus.cfg"), "plus");
            try
            {
                // The name splits into productType vmq and share options 300 and 1; this is
                // expected to bind VMQPlus and copy the store's plus.cfg into Config.
                Assert.Equal("ProductType=VMQPlus", startWith("V20-vmq-300-1"));
                Assert.True(File.Exists(downloaded));

                // With VMQPlus already bound, a second start is expected to keep the binding
                // without copying the store again.
                File.Delete(downloaded);
                Assert.Equal("ProductType=VMQPlus", startWith("V20-vmq-300-1"));
                Assert.False(File.Exists(downloaded));

                // Share option 100 keeps vmq; V20-VMQPlus-300 has only three parts, so IsV20Name
                // rejects it, and with null InitialName returns false; both cases fall back to
                // vmq.
                Assert.Equal("ProductType=vmq", startWith("V20-vmq-100-1"));
                Assert.Equal("ProductType=vmq", startWith("V20-VMQPlus-300"));
                Assert.Equal("ProductType=vmq", startWith(null));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CNC_MACHINE_NAME", null);
                File.WriteAllText(config, "ProductType=" + Environment.NewLine);
                Directory.Delete(Path.Combine(BaseDir, "ProductStore"), true);
                File.Delete(downloaded);
            }
        }

        [Fact]
        public void PushImageSizesCameraPanel()
        {
            using (HostWindow window = new HostWindow())
            {
                // CameraManager.CurrentImage falls back to the snap source,
                // XBusCameraManager.LatestImage, so 640x480 is only seen if the camera is wired to
                // it; 1, 2, 3 are X, Y, Z and 2 is the zoom.
                window.Spec.PushImageData("img", new Bitmap(640, 480), 1, 2, 3, 2);
                Assert.Equal(new Size(640, 480), window.Camera.ImageSize);
                Assert.Equal(new Size(640, 480), CameraManager.Instance.ImageSize);
            }
        }

        [Fact]
        public void PushDataKeepsLatestValue()
        {
            using (HostWindow window = new HostWindow())
            {
                // The second push under the same name replaces the first in the task's
                // AdditionalInfos.
                window.Spec.PushData("len", 1.5);
                window.Spec.PushData("len", 2.5);
                Assert.Equal(2.5, TaskManager.Instance.Task.AdditionalInfos["len"]);
            }
        }

        [Fact]
        public void DeleteDataFailsWhileBoundAndNamesPrims()
        {
            using (HostWindow window = new HostWindow())
            {
                window.Spec.ReloadTask(TaskXml, "t1");
                window.Spec.PushData("img", 1);
                window.Spec.PushData("free", 2);
                System.Collections.Generic.List<string> primNames;

                Assert.False(window.Spec.DeleteData("img", out primNames));
                // The binding reports the pick IDs p1 and p3; the spec is expected to return the
                // names of their prims in task order.
                Assert.Equal(new[] { "Line1", "Circle1" }, primNames);

                Assert.True(window.Spec.DeleteData("free", out primNames));
                Assert.Empty(primNames);

                // A name never pushed fails with no names, because no pick is bound to it and
                // Remove finds nothing.
                Assert.False(window.Spec.DeleteData("unknown", out primNames));
                Assert.Empty(primNames);
            }
        }

        [Fact]
        public void ExportedTaskReloadsWithPrimsPicksAndLiveBindings()
        {
            using (HostWindow window = new HostWindow())
            {
                window.Spec.ReloadTask(TaskXml, "t1");
                XmlNode exported = window.Spec.ExportTask();
                Assert.Equal("5.0", exported.SelectSingleNode("Version").InnerText);
                // The binding for gone is dropped because no pick in the task has that ID.
                Assert.Equal(new[] { "p1", "p3" }, exported.SelectNodes("InputMapping/Map").Cast<XmlElement>().Select(m => m.GetAttribute("Pick")));

                // VMTask.Read recreates each pick from its full type name in the pick classes'
                // assembly, so all three pick types come back.
                window.Spec.ReloadTask(exported.OuterXml, "t2");
                VMTask task = TaskManager.Instance.Task;
                Assert.Equal(new[] { "Line1", "Circle1" }, task.Prims.Select(p => p.ToString()));
                Assert.Equal(new[] { "p1", "p2", "p3" }, task.Prims.SelectMany(p => p.Picks).Select(p => p.ID));
                Assert.Equal(new[] { typeof(VMPickExtract), typeof(VMPick), typeof(VMPickAxisImageMatchBase) }, task.Prims.SelectMany(p => p.Picks).Select(p => p.GetType()));
                Assert.True(XBusCameraManager.DataBindingWithUI.ExistPickBinding("p3"));
                Assert.False(XBusCameraManager.DataBindingWithUI.ExistPickBinding("p2"));
                Assert.Equal(2, window.Tasks.PrimList.Items.Count);
                Assert.Equal("t2", CurrentState.CurrentPrimID);
                // Exporting the reloaded task gives identical XML, so export and reload
                // round-trip.
                Assert.Equal(exported.OuterXml, window.Spec.ExportTask().OuterXml);
            }
        }

        [Fact]
        public void ReloadWithoutInputMappingGivesEmptyTaskAndWithoutGroupKeepsTask()
        {
            using (HostWindow window = new HostWindow())
            {
                window.Spec.ReloadTask(TaskXml, "t1");
                window.Spec.ReloadTask("<TaskGroup/>", "t2");
                VMTask task = TaskManager.Instance.Task;
                Assert.Empty(task.Prims);

                // A root other than TaskGroup leaves the task as it was, yet the ID is still
                // taken.
                window.Spec.ReloadTask("<Other/>", "t3");
                Assert.Same(task, TaskManager.Instance.Task);
                Assert.Equal("t3", CurrentState.CurrentPrimID);
            }
        }

        [Fact]
        public void RunRefreshesCameraPanelToLastPushedImage()
        {
            using (HostWindow window = new HostWindow())
            {
                window.Spec.ReloadTask(TaskXml, "t1");
                Bitmap image = new Bitmap(320, 240);
                XBusCameraManager.PushImageData("img", image, 0, 0, 0, 1);
                window.Spec.RunTask();
                Assert.Equal(new Size(320, 240), window.Camera.ImageSize);
                Assert.Same(image, TaskManager.Instance.Task.Prims[1].Image);

                // In this TaskManager, Start over no prims still reaches Stop and raises
                // TaskStopped once, so zero stops means RunTask must not start an empty task; the
                // handler is removed again because the instance is shared.
                int stops = 0;
                TaskEventHandler counter = (sender, e) => stops++;
                TaskManager.Instance.TaskStopped += counter;
                window.Spec.ReloadTask("<TaskGroup/>", "t2");
                window.Spec.RunTask();
                TaskManager.Instance.TaskStopped -= counter;
                Assert.Equal(0, stops);
            }
        }

        [Fact]
        public void CameraDrawingAndTaskFileStripFollowCalls()
        {
            using (HostWindow window = new HostWindow())
            {
                window.Spec.StopCameraPanel();
                Assert.False(window.Camera.AlwaysDrawAll);
                window.Spec.StartCameraPanel();
                Assert.True(window.Camera.AlwaysDrawAll);

                window.Spec.SetTaskFileOperatorVisible(false);
                Assert.False(window.Tasks.TaskFileStrip.Visible);
                window.Spec.SetTaskFileOperatorVisible(true);
                // Control.Visible reads true only when every parent is visible too, which holds
                // because HostWindow showed the host.
                Assert.True(window.Tasks.TaskFileStrip.Visible);
            }
        }

        [Fact]
        public void ReleaseDisposesForm()
        {
            using (HostWindow window = new HostWindow())
            {
                Form form = window.Spec.Form;
                window.Spec.MainFormRelease();
                Assert.True(form.IsDisposed);
                Assert.Null(window.Spec.Form);
            }
        }
    }
}
