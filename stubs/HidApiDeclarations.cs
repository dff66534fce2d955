// Stand-in for the Windows HID API (hid.dll) and the controller behind it; no Windows here.
using System;

namespace HID_Test_Application
{
    /// <summary>
    /// The hid.dll calls that GlobCom makes, answered from the stand-in controllers.
    /// </summary>
    public class HidApiDeclarations
    {
        /// <summary>
        /// The HID device interface class.
        /// </summary>
        internal static readonly Guid HidGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        public struct HIDD_ATTRIBUTES
        {
            public int Size;
            public short VendorID;
            public short ProductID;
        }

        public struct HIDP_CAPS
        {
            public short InputReportByteLength;
        }

        public static void HidD_GetHidGuid(ref Guid HidGuid)
        {
            HidGuid = HidApiDeclarations.HidGuid;
        }

        /// <summary>
        /// Fills VendorID and ProductID of the controller behind an open handle and returns
        /// non-zero, or returns 0 for an unknown handle.
        /// </summary>
        public static int HidD_GetAttributes(int HidDeviceObject, ref HIDD_ATTRIBUTES Attributes)
        {
            UniControl device = UniControl.Behind(HidDeviceObject);
            if (device == null) return 0;
            Attributes.VendorID = UniControl.VendorID;
            Attributes.ProductID = (short)device.ProductID;
            return 1;
        }
    }
}
