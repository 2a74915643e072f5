/*
 * Exposes a Windows Forms panel as a COM ActiveX control that hosts a WPF view, and writes or
 * removes its class registry keys on COM registration. The frame calls Init with a DTM and an XML
 * function call. Init stores that DTM in a static field, reads the function id and builds a
 * MeasurementWindow or a CommandModeWindow inside an ElementHost. The static accessors give those
 * windows the latest DTM's Communicator and DeviceParameters. PrepareToRelease uses the invoke id
 * and DTM saved by Init, so Init must run first. Most IOleObject members are stubs that do nothing
 * or return zero or null.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms.Integration;
using System.Xml;
using DTMServer;
using Jigfdt.Fdt100;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Panel = System.Windows.Forms.Panel;

namespace ControlLibGui
{

    [Guid("121C3E0E-DC6E-45dc-952B-A6617F0FAA99")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId("ControlLibGui.HrActiveX")]
    public class HrActiveX : Panel, IHrActiveX, IOleObject, IDtmActiveXControl
    {

        private string _invokeId;
        /// <summary>
        /// Kept as the interface type so that PrepareToRelease can send its request back to the
        /// same DTM.
        /// </summary>
        private IDtm _dtm;

        /// <summary>
        /// The DTM from the most recent Init call; each window keeps the one it was built with.
        /// </summary>
        private static HrDtm _GlobalHrDtm;

        public static HrDtm GlobalHrDtm
        {
            get { return _GlobalHrDtm; }
        }

        /// <summary>
        /// These accessors dereference the static field without a check, so they throw
        /// NullReferenceException until Init has stored a DTM.
        /// </summary>
        public static Communicator Communicator
        {
            get { return _GlobalHrDtm.Communicator; }
        }

        public static DeviceParameters DeviceParameters
        {
            get { return _GlobalHrDtm.DeviceParameters; }
        }

        private ElementHost _host;

        /// <summary>
        /// Static, so it holds whichever view the latest InitializeComponent call built.
        /// </summary>
        public static System.Windows.UIElement Ui;

        /// <summary>
        /// Each name is created under the class key on registration and deleted on unregistration,
        /// so the two methods stay symmetric through this one list.
        /// </summary>
        private static readonly string[] SubKeys = { "Control", "Programmable", "Insertable", "TypeLib", "VersionIndependentProgID", "MiscStatus" };

        [ComRegisterFunction]
        public static void RegisterClass(string key)
        {
            var keyNameBuilder = new StringBuilder(key);
            // The key arrives as a full path, so the hive prefix is stripped to open it relative
            // to ClassesRoot with write access. If that key is missing, nothing is written.
            keyNameBuilder.Replace(@"HKEY_CLASSES_ROOT\", "");
            var baseKey = Registry.ClassesRoot.OpenSubKey(keyNameBuilder.ToString(), true);

            foreach (string subKey in SubKeys)
            {
                if (baseKey == null) continue;
                var subKeyItem = baseKey.CreateSubKey(subKey);
                // Only MiscStatus gets a child key "1", whose default value is set to the given
                // string.
                if (subKey == "MiscStatus")
                {
                    var val = subKeyItem?.CreateSubKey("1");
                    val?.SetValue(null, "131473");
                }
                subKeyItem?.Close();
            }

            if (baseKey != null)
            {
                var inProcKey = baseKey.OpenSubKey("InprocServer32", true);
                // Records the assembly's location so the in-process server can be loaded from that
                // path.
                inProcKey?.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
                inProcKey?.Close();

                var typeLibKey = baseKey.OpenSubKey("TypeLib", true);
                typeLibKey?.SetValue(null, "{853E8761-EF0C-4F8F-9020-AA25ACF1EB66}");
                typeLibKey?.Close();
                baseKey.Close();
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterClass(string key)
        {
            var keyNameBuilder = new StringBuilder(key);
            keyNameBuilder.Replace(@"HKEY_CLASSES_ROOT\", "");
            var baseKey = Registry.ClassesRoot.OpenSubKey(keyNameBuilder.ToString(), true);
            if (baseKey != null)
            {
                foreach (string subKey in SubKeys)
                    baseKey.DeleteSubKeyTree(subKey, false);
                var inProcKey = baseKey.OpenSubKey("InprocServer32", true);

                inProcKey?.DeleteValue("CodeBase", false);
                inProcKey?.Close();

                baseKey.Close();
            }
        }

        public HrActiveX()
        {
            Trace.WriteLine("HrActiveX constructor");
        }

        #region IOleObject Interface implementation for ComRegisterFunction!

        public void SetClientSite(IOleClientSite pClientSite)
        {
        }

        public void GetClientSite(out IOleClientSite ppClientSite)
        {
            ppClientSite = null;
        }

        public void SetHostNames(string szContainerApp, string szContainerObj)
        {
        }

        public void Close(uint dwSaveOption)
        {
        }

        public void SetMoniker(uint dwWhichMoniker, IMoniker pmk)
        {
        }

        public void GetMoniker(uint dwAssign, uint dwWhichMoniker, out IMoniker ppmk)
        {
            ppmk = null;
        }

        public int InitFromData(IDataObject pDataObject, int fCreation, uint dwReserved)
        {
            return 0;
        }

        public void GetClipboardData(uint dwReserved, out IDataObject ppDataObject)
        {
            ppDataObject = null;
        }

        public int DoVerb(int iVerb, MSG[] lpmsg, IOleClientSite pActiveSite, int lindex, IntPtr hWndParent, RECT[] lprcPosRect)
        {
            return 0;
        }

        public int EnumVerbs(out IEnumOLEVERB ppEnumOleVerb)
        {
            ppEnumOleVerb = null;
            return 0;
        }

        public int Update()
        {
            return 0;
        }

        public int IsUpToDate()
        {
            return 0;
        }

        public void GetUserClassID(out Guid pClsid)
        {
            // This must match the Guid attribute on the class.
            pClsid = new Guid("121C3E0E-DC6E-45dc-952B-A6617F0FAA99");
        }

        public int GetUserType(uint dwFormOfType, IntPtr pszUserType)
        {
            return 0;
        }

        public void SetExtent(uint dwDrawAspect, SIZEL[] pSizel)
        {
        }

        public void GetExtent(uint dwDrawAspect, SIZEL[] pSizel)
        {
        }

        public void Advise(IAdviseSink pAdvSink, out uint pdwConnection)
        {
            // Hands out a fixed connection number and keeps no reference to the sink.
            pdwConnection = 1;
        }

        public void Unadvise(uint dwConnection)
        {
        }

        public void EnumAdvise(out IEnumSTATDATA ppenumAdvise)
        {
            ppenumAdvise = null;
        }

        public int GetMiscStatus(uint dwAspect, out uint pdwStatus)
        {
            pdwStatus = 0;
            return 0;
        }

        public void SetColorScheme(LOGPALETTE[] pLogpal)
        {
        } 
        #endregion

        #region Implemented Interface Method of IDtmActiveXControl
        /// <summary>
        /// Called by the frame with the DTM and an FDT function-call XML document; the UI is only
        /// built when functionId is "2" (measurement) or "3" (command mode).
        /// </summary>
        public bool Init(string invokeId, string functionCall, IDtm dtm)
        {
            Trace.WriteLine("Init called");

            _dtm = dtm;
            // The cast throws InvalidCastException if the DTM is not an HrDtm, and by then _dtm is
            // already set. The static field is overwritten on every call, so later windows see
            // only the newest DTM.
            _GlobalHrDtm = (HrDtm)dtm;

            _invokeId = invokeId;

            // Malformed XML throws here. If there is no FDTFunctionCall element, the indexer gives
            // null and the next line throws. The attribute is matched by its qualified name, so
            // the prefix must be exactly "func".
            var xmlDocument = new XmlDocument { InnerXml = functionCall };
            XmlNode oNode = xmlDocument.GetElementsByTagName("FDTFunctionCall")[0];
            string functionId = oNode.Attributes.GetNamedItem("func:functionId").InnerText;

            // Any other id builds no UI, yet the method still reports success.
            if (functionId == "2")
                InitializeComponent(2);
            if (functionId == "3")
                InitializeComponent(3);

            return true;
        }

        public bool PrepareToRelease()
        {
            _dtm.InvokeFunctionRequest(_invokeId, "CloseUI");
            return true;
        }
        #endregion

        /// <summary>
        /// Each call creates a new host and adds it to Controls. Layout is suspended while the host
        /// and panel properties are set, then applied once at the end.
        /// </summary>
        private void InitializeComponent(int uiType)
        {
            _host = new ElementHost();
            if(uiType==2)
            Ui = new MeasurementWindow();
            if(uiType==3)
            Ui = new CommandModeWindow();
            SuspendLayout();

            // 
            // _host
            // 
            _host.AutoSize = true;
            _host.BackColor = Drawing.Color.Transparent;
            _host.Dock = System.Windows.Forms.DockStyle.Fill;
            _host.Location = new Drawing.Point(0, 0);
            _host.Name = "_host";
            _host.Size = new Drawing.Size(0, 0);
            _host.TabIndex = 0;
            _host.Child = Ui;
            // 
            // HrActiveX
            // 
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            BackColor = Drawing.Color.Transparent;
            Controls.Add(_host);
            Dock = System.Windows.Forms.DockStyle.Fill;
            Size = new Drawing.Size(0, 0);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
