/*
 * Finds a HID device by vendor ID 1003 and a product ID of 8227 plus a caller-given ID, then opens
 * separate read and write handles to it. Messages are uppercased, given an 8-bit checksum seeded
 * with 0xA1, and sent in 8-byte output reports, with '#' in the last byte marking that more
 * reports follow. ReadSync polls input reports into _wholeReply until a report arrives without
 * that marker or 500 ms pass, then checks the checksum. localMSG and bResend let a failed read
 * resend the last message once. FindTheUniversalControl must run first, since every other method
 * uses the handles and capabilities it sets.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;


using HID_Test_Application;
using DorreZo.Properties;
using Microsoft.Win32.SafeHandles;
using System.Timers;

namespace DorreZo
{
    /// <summary>
    /// Exposed to COM with a fixed class GUID. With ClassInterfaceType.None, clients reach it only
    /// through SelnovikMTCInterface and its dispatch IDs.
    /// </summary>
    [Guid("0CEE0396-3016-41db-B914-0C94132DEA8B")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(SelnovikMTCEvents))]
    public class GlobCom : SelnovikMTCInterface 
    {
        /// <summary>
        /// Holds the matched device's attributes and capabilities;
        /// Capabilities.InputReportByteLength sizes every read buffer in ReadSync.
        /// </summary>
        private Hid _TTHID = new Hid();
        private DeviceManagement _MyDeviceManagement = new DeviceManagement();
        private IntPtr _DeviceNotificationHandle;

        /// <summary>
        /// Its Elapsed handler treats the wait as over and does one resend. The interval is set to
        /// 500 ms when the HID class lookup succeeds, and to 5000 ms after each tick.
        /// </summary>
        System.Timers.Timer timerTimeout;

        /// <summary>
        /// Raw Win32 handles kept as int and compared against INVALID_HANDLE_VALUE; _HIDHandle
        /// stays open only for the matched device.
        /// </summary>
        private int _HIDHandle;
        private int _ReadHandle;
        private int _WriteHandle;
        private bool _MyDeviceDetected;
        private string _MyDevicePathName;
        /// <summary>
        /// Reply built from report chunks by WriteToGlobString; ReadSync clears it at the start of
        /// every call, including recursive ones.
        /// </summary>
        private string _wholeReply;
        private bool _replyFinished;
        /// <summary>
        /// Kept so the timer handler and the checksum-failure path can search again for the same
        /// device.
        /// </summary>
        private int localDeviceID;
        /// <summary>
        /// Running checksum shared by crc8, WriteOnly and CheckCRC; each caller seeds it with 0xA1
        /// before feeding bytes.
        /// </summary>
        private byte crc;
        /// <summary>
        /// One-retry flag: false means a failure may still resend localMSG; true means the next
        /// failure returns an error and clears it.
        /// </summary>
        private bool bResend;
        private string localMSG;

        public GlobCom()
        {
            timerTimeout = new System.Timers.Timer();
            timerTimeout.Elapsed += timerTimeout_Tick;
        }

        /// <summary>
        /// Runs on a timer thread. It searches for the device again and stops the timer, then
        /// either records a timeout reply after a 5 s pause or resends localMSG and stores the
        /// ReadSync result.
        /// </summary>
        private void timerTimeout_Tick(Object sender, ElapsedEventArgs e) 
        {
            FindTheUniversalControl(localDeviceID);
            timerTimeout.Enabled = false;
            _replyFinished = true;
            timerTimeout.Interval = 5000;
            if (bResend) 
            {
                bResend = false;
                _wholeReply = "7mtcDllErrorTO";
                Thread.Sleep(5000);
            }
            else
            {
                bResend = true;
                WriteOnly(localMSG);
                Thread.Sleep(150);
                _wholeReply = ReadSync();
            }
        }
        /// <summary>
        /// Passes all three handles to FlushQueue, so it only means something after
        /// FindTheUniversalControl has set them.
        /// </summary>
        public void initDll()
        {
            _TTHID.FlushQueue(_HIDHandle);
            _TTHID.FlushQueue(_WriteHandle);
            _TTHID.FlushQueue(_ReadHandle);
        }

        public int FindTheUniversalControl(int ID)
        {
            // Empty GUID filled in by HidD_GetHidGuid with the HID device class GUID.
            Guid HIDGuid = System.Guid.Empty;
            string[] devicePathName = new string[128];

            int Count;
            int numberOfInputBuffers = 32;
            int vendorId = 1003;
            // Each ID selects a product ID, e.g. ID 2 gives 8229.
            int productId = 8227 + ID;
            int returnvalue = 0;
            localDeviceID = ID;
            _MyDeviceDetected = false;


            FileIOApiDeclarations.SECURITY_ATTRIBUTES sa;
            sa = new FileIOApiDeclarations.SECURITY_ATTRIBUTES();


            HidApiDeclarations.HidD_GetHidGuid(ref HIDGuid);

            if (_MyDeviceManagement.FindDeviceFromGuid(HIDGuid, ref devicePathName))
            {
                timerTimeout.Interval = 500;
                Count = 0;
                // Find out if the device is really a UniControl
                do
                {
                    // open every device matching the class GUID
                    _HIDHandle = FileIOApiDeclarations.CreateFile(devicePathName[Count], 0, FileIOApiDeclarations.FILE_SHARE_READ | FileIOApiDeclarations.FILE_SHARE_WRITE, ref sa, FileIOApiDeclarations.OPEN_EXISTING, 0, 0);

                    if (_HIDHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE)
                    {
                        //read the Vendor ID, Product ID, and Product version number
                        _TTHID.DeviceAttributes.Size = Marshal.SizeOf(_TTHID.DeviceAttributes);

                        //READER-ATTRIBUTES (VID, PID AND SER#)
                        if (HidApiDeclarations.HidD_GetAttributes(_HIDHandle, ref _TTHID.DeviceAttributes) != 0)
                        {
                            // find out if this is a device you're looking for...
                            if ((_TTHID.DeviceAttributes.VendorID == vendorId) && (_TTHID.DeviceAttributes.ProductID == productId))
                            {
                                _MyDeviceDetected = true;
                                _MyDevicePathName = devicePathName[Count];
                                returnvalue = 1;
                            }
                            else
                            {
                                _MyDeviceDetected = false;
                                // Handles of non-matching devices are closed, but a matching one
                                // is kept in _HIDHandle for capability queries and flushing.
                                FileIOApiDeclarations.CloseHandle(_HIDHandle);
                                returnvalue = 0;
                            }
                        }
                        else
                        {
                            // thera are more HID devices connected not necessarily mine...
                            // if the attributes can't be read
                            _MyDeviceDetected = false;
                            FileIOApiDeclarations.CloseHandle(_HIDHandle);
                            returnvalue = 0;
                        }
                    }

                    // The loop ends at the first match or after all 128 array slots, so the first
                    // device with matching IDs wins.
                    Count = Count + 1;
                }
                while (!((_MyDeviceDetected || (Count == devicePathName.Length))));
            }


            if (_MyDeviceDetected)
            {
                bool success;

                success = _MyDeviceManagement.RegisterForDeviceNotifications(_MyDevicePathName, HIDGuid, ref _DeviceNotificationHandle);

                // Capabilities are read whenever a device matched, even if notification
                // registration failed, because ReadSync sizes buffers from them.
                _TTHID.Capabilities = _TTHID.GetDeviceCapabilities(_HIDHandle);

                if (success)
                {
                    _TTHID.GetHIDUsage(_TTHID.Capabilities);

                    _TTHID.GetNumberOfInputBuffers(_HIDHandle, ref numberOfInputBuffers);
                    // The read handle is overlapped. The write handle is opened only if the read
                    // handle is valid.
                    _ReadHandle = FileIOApiDeclarations.CreateFile(_MyDevicePathName, FileIOApiDeclarations.GENERIC_READ, FileIOApiDeclarations.FILE_SHARE_READ | FileIOApiDeclarations.FILE_SHARE_WRITE, ref sa, FileIOApiDeclarations.OPEN_EXISTING, FileIOApiDeclarations.FILE_FLAG_OVERLAPPED, 0);
                    if (_ReadHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE)
                    {
                        _WriteHandle = FileIOApiDeclarations.CreateFile(_MyDevicePathName, FileIOApiDeclarations.GENERIC_WRITE, FileIOApiDeclarations.FILE_SHARE_READ | FileIOApiDeclarations.FILE_SHARE_WRITE, ref sa, FileIOApiDeclarations.OPEN_EXISTING, 0, 0);
                    }

                    _TTHID.FlushQueue(_ReadHandle);
                }
            }
            // 1 only when a device matched; also 0 when the class GUID lookup finds nothing.
            return returnvalue;
        }

        /// <summary>
        /// Also stores msg in localMSG, which is what later resends send again.
        /// </summary>
        public void WriteOnly(string msg)
        {
            localMSG = msg;
            // Fixed 128-char buffer: a message longer than 127 characters leaves no room for the
            // checksum and throws.
            char[] sWriteMsg = new char[128];
            char[] sWriteMsgDic = msg.ToCharArray();

            // Byte 0 is the report ID and stays 0; bytes 1 to 8 carry the payload.
            byte[] outputReportBuffer = new byte[9] { 0x00, 0, 0, 0, 0, 0, 0, 0, 0 };
            crc = 0xA1;


            for (int i = 0; i < msg.Length; i++)
            {
                // Characters above '`' are shifted down 32, so 'a' (0x61) becomes 'A' (0x41).
                if ((sWriteMsgDic[i] > '`') && (sWriteMsgDic[i] != '#')) sWriteMsg[i] = (char)(sWriteMsgDic[i] - 32);
                else sWriteMsg[i] = sWriteMsgDic[i];
                if (sWriteMsg[i] != '#') crc8((byte)sWriteMsg[i]);
            }
            // A checksum equal to '#' or 0 is sent as 'w', so it cannot be read as the
            // continuation marker or as padding.
            if (crc == '#' || crc == 0) sWriteMsg[msg.Length] = 'w';
            else sWriteMsg[msg.Length] = (char)crc;
            int msglength = msg.Length + 1;

            if (msglength < 2) outputReportBuffer[0] = 0x00;

            // Short case, e.g. "ab" becomes "AB" plus checksum in bytes 1 to 3, with the rest left
            // zero.
            if (msglength <= 8)
            {
                for (int i = 0; i < msglength; i++)
                {
                    outputReportBuffer[i + 1] = (byte)sWriteMsg[i];
                }
                Hid.OutputReport OUTRpt = new Hid.OutputReport();
                OUTRpt.Write(outputReportBuffer, _WriteHandle);
            }
            else
            {
                // j is the index of the last report. A 12-char message gives msglength 13 and j =
                // 12/7 = 1, so two reports are sent: chars 0 to 6, then chars 7 to 12 padded with
                // zeros.
                for (int j = (msglength - 1) / 7, i = 0; i < j + 1; i++)
                {
                    for (int k = 0; k < 7; k++)
                    {
                        if (k + i * 7 < msglength)
                        {
                            outputReportBuffer[k + 1] = (byte)sWriteMsg[k + i * 7];
                        }
                        else
                        {
                            outputReportBuffer[k + 1] = 0;
                        }
                    }
                    // Every report except the last ends with '#' (0x23), the same marker
                    // WriteToGlobString checks in replies.
                    if (i != j) outputReportBuffer[8] = 0x23;
                    else
                    {
                        if (((j + 1) * 7 + 1) == msglength)
                        {
                            outputReportBuffer[8] = (byte)sWriteMsg[msglength - 1];
                            if (outputReportBuffer[8] > 96) outputReportBuffer[8] -= 32;
                        }
                        else outputReportBuffer[8] = 0x00;

                    }
                    Hid.OutputReport OUTRpt = new Hid.OutputReport();
                    OUTRpt.Write(outputReportBuffer, _WriteHandle);
                }
            }
        }

        /// <summary>
        /// Expects at least 8 chars (the input report without its ID byte). A chunk ending in '#'
        /// adds only its first 7 chars; any other chunk is appended whole and ends the reply.
        /// </summary>
        private void WriteToGlobString(string recData)
        {
            char[] recdata = recData.ToCharArray();
            if (recdata[7] == 0x23)
            {
                for (int i = 0; i < 7; i++) _wholeReply += (recdata[i]).ToString();
            }
            else
            {
                _wholeReply += recData;
                timerTimeout.Enabled = false;
                _replyFinished = true;
            }
        }

        /// <summary>
        /// Processes the byte least significant bit first, 8 times. The three steps amount to
        /// shifting crc right and XORing 0x8C, the reflected form of polynomial x^8+x^5+x^4+1.
        /// </summary>
        private void crc8(byte data)
        {

            byte i = 8;

            do
            {
                if (((data ^ crc) & 0x01) == 0x01)
                {
                    crc ^= 0x18;
                    crc >>= 1;
                    crc |= 0x80;
                }
                else crc >>= 1;

                data >>= 1;

            } while (--i > 0);
        }

        private bool CheckCRC(string Reply)
        {
            char[] charsToTrim = { '\0' };
            // Only trailing NUL padding is stripped. An all-NUL reply becomes empty and repchar[0]
            // throws, which ReadSync's catch treats as a failed check.
            string cleanREP = Reply.TrimEnd(charsToTrim);
            char[] repchar = cleanREP.ToCharArray();
            // Replies starting with '7' pass without a checksum test.
            if (repchar[0] == '7') return true;


            crc = 0xA1;
            // The checksum covers every char except the last; embedded NULs are skipped, as they
            // are padding.
            for (int i = 0; i < (cleanREP.Length - 1); i++)
            {
                if ((byte)repchar[i] != 0) crc8((byte)repchar[i]);
            }
            // Passes when the computed value equals the trailing char, or when it is '#', 0xFF or
            // 0.
            if (crc == repchar[cleanREP.Length - 1] || crc == '#' || crc == 0xFF || crc==0) return true;
            else return false;
        }

        /// <summary>
        /// Polls for about 500 ms. On no reply, a checksum mismatch or a throwing check, it resends
        /// localMSG once and recurses. A second failure returns an error string; it and a passed
        /// check reset bResend.
        /// </summary>
        public string ReadSync()
        {
            _wholeReply = "";
            Stopwatch sw = Stopwatch.StartNew();
            _replyFinished = false;
            do
            {
                // Byte 0 of each input report is the report ID, which is why the copy below starts
                // at index 1.
                byte[] inputReportBuffer = new byte[_TTHID.Capabilities.InputReportByteLength];
                Hid.InputReport INRpt = new Hid.InputReport();

                // bRead reports whether a report arrived; _MyDeviceDetected is passed by reference
                // and may be changed.
                INRpt.Read(_ReadHandle, _HIDHandle, _WriteHandle,ref _MyDeviceDetected, ref inputReportBuffer, out bool bRead);
                string receivedData = "";

                if (bRead)
                {
                    for (int i = 1; i < inputReportBuffer.Length; i++) receivedData += ((char)inputReportBuffer[i]).ToString();
                    WriteToGlobString(receivedData);
                }
            }
            while (!(_replyFinished || (sw.ElapsedMilliseconds > 500)));

            // Cleared again so a flag set by the final chunk or by the timer does not carry into
            // the next call.
            _replyFinished = false;


            // Matches an empty final report of eight NULs. If nothing arrives within 500 ms,
            // _wholeReply stays empty and instead reaches the catch below when CheckCRC indexes
            // the empty string.
            if (_wholeReply == "\0\0\0\0\0\0\0\0")
            {
                _TTHID.FlushQueue(_ReadHandle);
                if (bResend)
                {
                    bResend = false;
                    return "ErrD1llNoreply";
                }
                else
                {
                    bResend = true;
                    WriteOnly(localMSG);
                    Thread.Sleep(150);
                    return ReadSync();
                }
            }

            bool CRCcheck;
            try
            {
                // Any reply containing "ErrorT" skips the checksum and counts as passed.
                if (_wholeReply.Contains("ErrorT"))
                {
                    CRCcheck = true;
                    bResend = false;
                }
                else
                {
                    CRCcheck = CheckCRC(_wholeReply);
                }
            }
            catch
            {
                _TTHID.FlushQueue(_ReadHandle);
                if (bResend)
                {
                    bResend = false;
                    return "ErrD1llCalc";
                }
                else
                {
                    bResend = true;
                    WriteOnly(localMSG);
                    Thread.Sleep(150);
                    return ReadSync();
                }
            }


            if (CRCcheck)
            {
                bResend = false;
                // NULs become '#' and trailing '#' is trimmed before the last char, the checksum,
                // is removed. For example, "OK" plus checksum and five NULs gives "OK".
                string CleanReply = _wholeReply.Replace('\0', '#').TrimEnd('#');

                return CleanReply.Remove(CleanReply.Length - 1);
            }
            else
            {
                // On a mismatch, all three handles are closed and the device is searched for again
                // by the same ID before the single resend.
                FileIOApiDeclarations.CloseHandle(_HIDHandle);
                FileIOApiDeclarations.CloseHandle(_ReadHandle);
                FileIOApiDeclarations.CloseHandle(_WriteHandle);
                FindTheUniversalControl(localDeviceID);

                if (bResend) 
                {
                    bResend = false;
                    return "ErrD1llCRC";
                }
                else 
                {
                    bResend = true;
                    WriteOnly(localMSG);
                    Thread.Sleep(150);
                    return ReadSync(); 
                }
            }
        }
    }
}
