// Stand-in for the Windows HID API (hid.dll report calls) and the controller behind it; no Windows here.
namespace HID_Test_Application
{
    /// <summary>
    /// Report transfer with the stand-in controllers.
    /// </summary>
    public class Hid
    {
        public HidApiDeclarations.HIDD_ATTRIBUTES DeviceAttributes;
        public HidApiDeclarations.HIDP_CAPS Capabilities;

        /// <summary>
        /// A controller's reports hold a report ID and 8 chars; an unknown handle gives empty capabilities.
        /// </summary>
        public HidApiDeclarations.HIDP_CAPS GetDeviceCapabilities(int hidHandle)
        {
            HidApiDeclarations.HIDP_CAPS capabilities = new HidApiDeclarations.HIDP_CAPS();
            if (UniControl.Behind(hidHandle) != null) capabilities.InputReportByteLength = UniControl.ReportLength;
            return capabilities;
        }

        public string GetHIDUsage(HidApiDeclarations.HIDP_CAPS MyCapabilities)
        {
            return "vendor-defined";
        }

        public bool GetNumberOfInputBuffers(int hidDeviceObject, ref int numberOfInputBuffers)
        {
            return UniControl.Behind(hidDeviceObject) != null;
        }

        /// <summary>
        /// Drops the unread input reports of the controller behind the handle; handle 0 does nothing.
        /// </summary>
        public bool FlushQueue(int hidHandle)
        {
            UniControl device = UniControl.Behind(hidHandle);
            if (device == null) return false;
            device.InputReports.Clear();
            return true;
        }

        public class OutputReport
        {
            /// <summary>
            /// Hands a report to the controller behind writeHandle.
            /// </summary>
            public bool Write(byte[] reportBuffer, int writeHandle)
            {
                UniControl device = UniControl.Behind(writeHandle);
                if (device == null) return false;
                device.Receive(reportBuffer);
                return true;
            }
        }

        public class InputReport
        {
            /// <summary>
            /// Gives the next queued input report of the controller behind readHandle; success is
            /// false when there is none.
            /// </summary>
            public void Read(int readHandle, int hidHandle, int writeHandle, ref bool myDeviceDetected, ref byte[] inputReportBuffer, out bool success)
            {
                UniControl device = UniControl.Behind(readHandle);
                success = device != null && device.InputReports.Count > 0;
                if (success) inputReportBuffer = device.InputReports.Dequeue();
            }
        }
    }
}
