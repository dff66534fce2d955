// Stand-in for the Windows HID API (setupapi device lookup and notifications) and the controller behind it; no Windows here.
using System;

namespace HID_Test_Application
{
    /// <summary>
    /// Lists the plugged stand-in controllers as HID device paths.
    /// </summary>
    public class DeviceManagement
    {
        /// <summary>
        /// Puts the paths of the plugged controllers into devicePathName and says whether there is any.
        /// </summary>
        public bool FindDeviceFromGuid(Guid myGuid, ref string[] devicePathName)
        {
            if (myGuid != HidApiDeclarations.HidGuid) return false;
            for (int i = 0; i < UniControl.Plugged.Count && i < devicePathName.Length; i++)
            {
                devicePathName[i] = UniControl.Plugged[i].Path;
            }
            return UniControl.Plugged.Count > 0;
        }

        /// <summary>
        /// Succeeds for the path of a plugged controller.
        /// </summary>
        public bool RegisterForDeviceNotifications(string devicePathName, Guid classGuid, ref IntPtr deviceNotificationHandle)
        {
            return classGuid == HidApiDeclarations.HidGuid && UniControl.Plugged.Exists(d => d.Path == devicePathName);
        }
    }
}
