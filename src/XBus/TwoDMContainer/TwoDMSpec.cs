/*
 * Hosts the Vispec main form as a borderless, non-top-level form and lets an outer host drive it:
 * pushing images and data, loading and exporting task XML, and running or stopping tasks. The
 * constructor sets up the environment, licensing, culture, settings, calibration and the camera
 * and task managers, then builds the form. Most UI operations look up a named panel method with
 * GetFrameMethod and run it on the form's thread through Invoke. They skip silently when the form
 * is null or the method is not found. When a task stops, the camera panel is refreshed with the
 * current image size, and MainFormRelease unhooks that handler and disposes the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZENNENEX.Vispec.Controller;
using ZENNENEX.Vispec.Core;
using ZENNENEX.Device.Machine;
using System.Windows.Forms;
using System.Drawing;
using ZENNENEX.Vispec.Common;
using System.Xml;
using System.Globalization;
using System.IO;
using System.Threading;
using ZENNENEX.Device.Camera;
using ZENNENEX.HostFrame.Extension;
using System.Reflection;
using System.ComponentModel;
using Zennenex.XBus.Common;
using ZENNENEX.XBus.Camera;
using ZENNENEX.Vispec.Main;

namespace ZENNENEX.XBus.TwoDMContainer
{
    public class TwoDMSpec
    {
        /// <summary>
        /// Null until MainFormInitialize succeeds and again after MainFormRelease; every method
        /// here that touches the form checks it first.
        /// </summary>
        internal ZENNENEX.HostFrame.MainForm _mainForm;
        AutoResetEvent StopSignalLocker = new AutoResetEvent(true);

        public ZENNENEX.HostFrame.MainForm Form
        {
            get
            {
                return _mainForm;
            }
        }

        /// <summary>
        /// Environment setup must run before MainFormInitialize, which builds the form; if
        /// initialization throws, the error has been shown, _mainForm stays null and the form is not
        /// set up.
        /// </summary>
        public TwoDMSpec()
        {            
            ZENNENEX.XBus.TwoDM.Component.Utilities.InitilizeEnvironment();

            if (_mainForm == null || _mainForm.IsDisposed)
            {
                MainFormInitialize();
                if (_mainForm == null)
                    return;

                // Hooked before Show, so the handler runs on Load, when the handle exists for the
                // Invoke inside StartCameraPanel.
                _mainForm.Load += new EventHandler(_mainForm_HostFrameLoaded);
                this._mainForm.FormBorderStyle = FormBorderStyle.None;
                this._mainForm.WindowState = FormWindowState.Normal;
                // With TopLevel false the form can be placed inside another control instead of
                // being its own window.
                this._mainForm.TopLevel = false;
                Size scrSize = Screen.PrimaryScreen.WorkingArea.Size;
                // On a 1920x1040 working area this gives 1824 - 20 = 1804 wide and 1040 - 110 =
                // 930 high.
                this._mainForm.Size = new Size((int)(scrSize.Width * 0.95) - 20, scrSize.Height - 110);
                this._mainForm.Show();
            }
        }

        void _mainForm_HostFrameLoaded(object sender, EventArgs e)
        {
            StartCameraPanel();
        }

        public void RefreshCameraPanel()
        {
            // Returns before the handle exists or after disposal, because the Invoke inside
            // SetImageSize would throw then; this guards the TaskStopped callback.
            if (_mainForm == null || !_mainForm.IsHandleCreated ||  _mainForm.IsDisposed)
            {
                return;
            }

            SetImageSize(CameraManager.Instance.ImageSize);
        }

        void SetImageSize(Size imgSize)
        {
            if (_mainForm == null)
                return;
            // Invoke runs the lambda on the form's UI thread and blocks until it finishes, so
            // callers on other threads can use it.
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                // When no method is returned, the call is skipped without error.
                FrameMethod setImageSizeMethod = _mainForm.GetFrameMethod("SetImageSize", "ZENNENEX.Vispec.View.CameraPanel");
                if (setImageSizeMethod != null)
                {
                    setImageSizeMethod.Invoke(imgSize);
                }
            }));
        }

        void RefreshTaskView()
        {
            if (_mainForm == null)
                return;
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                FrameMethod refreshMethod = _mainForm.GetFrameMethod("RefreshTaskContent", "ZENNENEX.Vispec.View.TaskPanel");
                if (refreshMethod != null)
                {
                    refreshMethod.Invoke();
                }
            }));
        }

        public void StartCameraPanel()
        {
            if (_mainForm == null)
                return;
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                // Passing true turns always-draw on; StopCameraPanel passes false to the same
                // panel method.
                FrameMethod aldMethod = _mainForm.GetFrameMethod("SetAlwaysDrawAll", "ZENNENEX.Vispec.View.CameraPanel");
                if (aldMethod != null)
                {
                    aldMethod.Invoke(true);
                }
            }));
        }

        public void SetTaskFileOperatorVisible(bool visible)
        {
            if (_mainForm == null)
                return;
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                FrameMethod setFileOperatorVisibleMethod = _mainForm.GetFrameMethod("SetTaskFileOperatorVisible", "ZENNENEX.Vispec.View.TaskPanel");
                if (setFileOperatorVisibleMethod != null)
                {
                    setFileOperatorVisibleMethod.Invoke(visible);
                }
            }));
        }

        public void StopCameraPanel()
        {
            if (_mainForm == null)
                return;
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                FrameMethod aldMethod = _mainForm.GetFrameMethod("SetAlwaysDrawAll", "ZENNENEX.Vispec.View.CameraPanel");
                if (aldMethod != null)
                {
                    aldMethod.Invoke(false);
                }
            }));
        }

        /// <summary>
        /// Connect runs before AutoBindProductType, which uses the same AuthorityAPI. The UI
        /// culture is set on this thread before settings load and before the form is constructed.
        /// Any exception is shown in a message box and leaves _mainForm null, which the constructor
        /// checks.
        /// </summary>
        void MainFormInitialize()
        {
            try
            {
                UserBehavoir.InitVMHasp(true);
                AppGlobel.AuthorityAPI.Connect();
                CommonHelper.AutoBindProductType();
                // CNS and CNT both map to zh-CN; any other language leaves the thread's UI culture
                // unchanged.
                switch (XBusConstValue.SystemLanguage.CurrentLanguage)
                {
                    case XBusLanguage.CNS:
                    case XBusLanguage.CNT:
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                        break;
                    case XBusLanguage.ENU:
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                        break;
                    case XBusLanguage.ZHTW:
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
                        break;
                }
                

                AppGlobel.SystemSetting.Load();

                AppGlobel.AuthorityAPI.LoadModulesFuncs();
                AppGlobel.AboutSetting.LoadConfig();

                // Read after the switch, so it holds the culture just chosen.
                AppGlobel.CurrentUICultureName = Thread.CurrentThread.CurrentUICulture.Name;

                AppGlobel.SystemSetting.LastLoadImageFilePath = string.Empty;
                // A leftover Temporary.bmp next to the assembly is deleted and the external image
                // cleared before the XBus camera and capture managers are installed.
                string imgFile = Path.Combine(AppGlobel.AssemblyPath, "Temporary.bmp");
                if (File.Exists(imgFile))
                {
                    File.Delete(imgFile);
                }
                CameraManager.Instance.ExternalImage = null;
                CameraManager.Instance.SnapExternal = new XBusCameraManager();

                TaskManager.Instance.MultiThread = false;
                CaptureImageManager.Instance = new XBusImageCaptureManager();

                // Removed again in MainFormRelease; each TwoDMSpec constructed adds its own
                // subscription.
                TaskManager.Instance.TaskStopped += new TaskEventHandler(Instance_TaskStopped);

                MachineManager.Instance.CurZoom = 1;


                ////////////Calib /////////////////
                string errmsg;
                // Calibration is loaded from Data\Calib.data only when no calibration file is
                // current; a failure shows the message but form creation still goes on.
                if (string.IsNullOrEmpty(ZENNENEX.XBus.TwoDM.Component.CurrentState.CurrentCalibFile))
                    if (!ZENNENEX.XBus.TwoDM.Component.CurrentState.InitializeCalib(AppGlobel.AssemblyPath + @"\Data\Calib.data", out errmsg))
                        MessageBox.Show(errmsg);
                // The form gets an empty parameter dictionary and a callback that accepts any
                // parameters by returning true.
                _mainForm = new ZENNENEX.HostFrame.MainForm(false, new System.Collections.Generic.Dictionary<string, ZENNENEX.HostFrame.Extension.Parameter>(),
                parameters =>
                {
                    return true;
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format("初始化Vispec异常:{0}", ex.Message));
            }
        }

        void Instance_TaskStopped(object sender, TaskEventArgs e)
        {
            RefreshCameraPanel();
        }

        public void MainFormRelease()
        {
            if (_mainForm != null)
            {
                TaskManager.Instance.TaskStopped -= new TaskEventHandler(Instance_TaskStopped);

                // Clears the form's event delegates before disposal, detaching subscribers such as
                // the Load handler.
                ClearEvents(_mainForm, "");

                _mainForm.Close();
                _mainForm.Dispose();
                _mainForm = null;
            }
        }

        /// <summary>
        /// For each event found, looks up a field with the event's name on the declaring type and
        /// sets it to null on ctrl. Events without such a field are left as they are. A reflection
        /// error on one event is swallowed, so the loop goes on to the rest.
        /// </summary>
        public static void ClearEvents(object ctrl, string eventName)
        {
            if (ctrl == null)
                return;
            var flags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            EventInfo[] events = ctrl.GetType().GetEvents(flags);
            if (events == null || events.Length < 1)
                return;
            for (int i = 0; i < events.Length; i++)
            {
                try
                {
                    EventInfo ev = events[i];

                    // A field-like event keeps its delegate in a private field named like the
                    // event, so setting that field to null removes every subscriber at once.
                    FieldInfo field = ev.DeclaringType.GetField(ev.Name, flags);
                    if (field != null)
                        field.SetValue(ctrl, null);
                }
                catch { }
            }
        }

        public bool PushImageData(string dataName, Bitmap image, double x, double y, double z, int zoom)
        {
            // Stores the image under dataName with its x, y, z and zoom values, then sizes the
            // camera panel to the image; image must not be null because its Size is read. Always
            // returns true.
            XBusCameraManager.PushImageData(dataName, image, x, y, z, zoom);
            SetImageSize(image.Size);
            
            return true;
        }

        public bool PushData(string dataName, object value)
        {
            // Updates the UI binding, then mirrors the value into the current task's
            // AdditionalInfos, overwriting any entry with the same name; returns true in every
            // case.
            XBusCameraManager.DataBindingWithUI.UpdateData(dataName, value);
            if (TaskManager.Instance.Task.AdditionalInfos.ContainsKey(dataName))
                TaskManager.Instance.Task.AdditionalInfos[dataName] = value;
            else
                TaskManager.Instance.Task.AdditionalInfos.Add(dataName, value);
            return true;
        }

        /// <summary>
        /// Only when the binding's DeleteData reports false does this collect the prims that hold
        /// any of the returned pick IDs, each prim at most once. For example, picks "P1" and "P2"
        /// both in prim A give primNames of just A's text. On true, primNames stays empty.
        /// </summary>
        public bool DeleteData(string dataName, out List<string> primNames)
        {
            primNames = new List<string>();
            List<string> pickNames;
            bool rtn = XBusCameraManager.DataBindingWithUI.DeleteData(dataName, out pickNames);
            if (!rtn)
            {
                for (int i = 0; i < pickNames.Count; i++)
                {
                    for (int j = 0; j < TaskManager.Instance.Task.Prims.Count; j++)
                    {
                        ZENNENEX.Vispec.Component.VMPrim prim = TaskManager.Instance.Task.Prims[j];

                        for (int k = 0; k < prim.Picks.Count; k++)
                        {
                            if (prim.Picks[k].ID == pickNames[i])
                            {
                                if (!primNames.Contains(prim.ToString()))
                                    primNames.Add(prim.ToString());
                                // One match is enough for this prim and pick name; the Contains
                                // check above keeps a prim from repeating across pick names.
                                break;
                            }
                        }
                    }
                }
            }
            return rtn;
        }

        public void ReloadTask(string taskContent, string taskName)
        {
            if (_mainForm == null)
                return;
            XmlDocument doc = new XmlDocument();
            // A null XmlResolver stops LoadXml from resolving external resources such as DTDs
            // referenced in the task text.
            doc.XmlResolver = null;
            doc.LoadXml(taskContent);

            // Only content with a TaskGroup root is acted on. With InputMapping, the bindings are
            // read first and the content is loaded into the task panel; without it, the panel
            // starts a new task. CurrentPrimID is set to taskName even when the root is missing.
            XmlNode taskNodeRoot = doc.SelectSingleNode("/TaskGroup");
            if (taskNodeRoot != null)
            {
                //载入数据和拾取项绑定
                taskNodeRoot = doc.SelectSingleNode("/TaskGroup/InputMapping");
                if (taskNodeRoot != null)
                {
                    XBusCameraManager.DataBindingWithUI.ReadRefferedDataFromTaskNode(taskNodeRoot);
                    _mainForm.Invoke(new MethodInvoker(() =>
                    {
                        FrameMethod loadTaskMethod = _mainForm.GetFrameMethod("LoadTaskContent", "ZENNENEX.Vispec.View.TaskPanel");
                        if (loadTaskMethod != null)
                        {
                            loadTaskMethod.Invoke(taskContent);
                        }
                    }));
                }
                else
                {
                    _mainForm.Invoke(new MethodInvoker(() =>
                    {
                        FrameMethod newTaskMethod = _mainForm.GetFrameMethod("NewTask", "ZENNENEX.Vispec.View.TaskPanel");
                        if (newTaskMethod != null)
                        {
                            newTaskMethod.Invoke();
                        }
                    }));
                }
            }

            ZENNENEX.XBus.TwoDM.Component.CurrentState.CurrentPrimID = taskName;
        }

        /// <summary>
        /// Writes a TaskGroup document to memory, then reads it back into an XmlDocument and
        /// returns its root element. The document holds the version, the task text, the calibration
        /// path, the task itself and the data bindings.
        /// </summary>
        public XmlNode ExportTask()
        {            
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 2;
                writer.WriteStartDocument();

                writer.WriteStartElement("TaskGroup");
                writer.WriteElementString("Version", "5.0");

                writer.WriteElementString("SelectedTaskIndex", TaskManager.Instance.Task.ToString());
                writer.WriteElementString("CalibFile", ZENNENEX.Vispec.Common.Definitions.FilePath.Calib);
                
                writer.WriteStartElement("Tasks");
                TaskManager.Instance.Task.Write(writer);
                writer.WriteEndElement();

                ZENNENEX.Vispec.Core.VMTask task = TaskManager.Instance.Task;

                List<string> pickNames = new List<string>();
                List<string> wastePickNames = new List<string>();
                // Every pick ID is collected for ClearWasteBinding. Picks of the extract, axis
                // image match or input-referred kinds without a binding are also listed for a
                // warning, labelled by prim text and 1-based position; the third pick gives the
                // prim text followed by ":3". The warning does not stop the export.
                for (int i = 0; i < task.Prims.Count; i++)
                {
                    ZENNENEX.Vispec.Component.VMPrim prim = task.Prims[i];

                    for (int j = 0; j < prim.Picks.Count; j++)
                    {
                        ZENNENEX.Vispec.Component.VMPick pick = prim.Picks[j];
                        pickNames.Add(pick.ID);
                        if (pick is ZENNENEX.Vispec.Core.VMPickExtract || pick is ZENNENEX.Vispec.Core.VMPickAxisImageMatchBase || pick is ZENNENEX.XBus.TwoDM.Component.ITaskInputReffered)
                        {
                            //检查数据绑定
                            if (!XBusCameraManager.DataBindingWithUI.ExistPickBinding(pick.ID))
                            {
                                wastePickNames.Add(prim.ToString() + ":" + (j + 1).ToString());
                            }
                        }
                    }
                }
                if (wastePickNames.Count > 0)
                {
                    MessageBox.Show("以下提取项没有绑定数据：\n" + string.Join("\n", wastePickNames.ToArray()), "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // ClearWasteBinding receives every current pick ID before Export writes the
                // bindings inside the still-open TaskGroup element.
                XBusCameraManager.DataBindingWithUI.ClearWasteBinding(pickNames);
                XBusCameraManager.DataBindingWithUI.Export(writer);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                // Flush moves the buffered XML into the stream before it is rewound to position 0,
                // so the reader sees the whole document.
                writer.Flush();
                ms.Position = 0;

                XmlReader reader = XmlReader.Create(ms);
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                XmlNode taskNodeRoot = doc.SelectSingleNode("/TaskGroup");
                // The document is already fully loaded, so closing the writer, the reader and the
                // stream leaves the returned node usable.
                writer.Close();
                reader.Close();
                return taskNodeRoot;
            }
        }

        public void RunTask()
        {
            // An empty prim list returns at once. Otherwise the panel's StopTask is called before
            // TaskManager starts the task.
            if (TaskManager.Instance.Task.PrimsList.Count == 0)
                return;

            StopTask();
            TaskManager.Instance.Start();
        }

        public void StopTask()
        {
            if (_mainForm == null)
                return;
            // Unlike the other panel calls, this runs on the caller's thread without Invoke.
            FrameMethod stopMethod = _mainForm.GetFrameMethod("StopTask", "ZENNENEX.Vispec.View.TaskPanel");
            if (stopMethod != null)
            {
                stopMethod.Invoke();
            }
        }

    }
}
