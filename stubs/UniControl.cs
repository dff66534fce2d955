// Stand-in for the UniControl USB controller behind the Windows HID API; no controller here.
using System.Collections.Generic;

namespace HID_Test_Application
{
    /// <summary>
    /// A controller with vendor 1003 and product 8227 + ID. It joins the output reports of one
    /// command, checks its CRC-8 and answers with the same text, framed as GlobCom frames it.
    /// A command whose checksum fails gets no answer.
    /// </summary>
    public class UniControl
    {
        public const short VendorID = 1003;
        internal const short ReportLength = 9;

        /// <summary>
        /// The plugged controllers; the one with ID 0 is plugged from the start.
        /// </summary>
        public static readonly List<UniControl> Plugged = new List<UniControl> { new UniControl(0) };

        private static readonly Dictionary<int, UniControl> _handles = new Dictionary<int, UniControl>();
        private static int _lastHandle;

        /// <summary>
        /// Answers sent as they are, framed but with no checksum added, in place of the next echoes.
        /// </summary>
        public readonly Queue<string> RawAnswers = new Queue<string>();
        internal readonly Queue<byte[]> InputReports = new Queue<byte[]>();
        private string _command = "";

        public UniControl(int id)
        {
            ProductID = 8227 + id;
        }

        public int ProductID { get; }

        public string Path
        {
            get { return @"\\?\hid#vid_03eb&pid_" + ProductID.ToString("x4") + "#unicontrol"; }
        }

        internal static int Open(string path)
        {
            UniControl device = Plugged.Find(d => d.Path == path);
            if (device == null) return FileIOApiDeclarations.INVALID_HANDLE_VALUE;
            _handles[++_lastHandle] = device;
            return _lastHandle;
        }

        internal static bool Close(int handle)
        {
            return _handles.Remove(handle);
        }

        /// <summary>
        /// The plugged controller behind an open handle, else null.
        /// </summary>
        internal static UniControl Behind(int handle)
        {
            UniControl device;
            if (_handles.TryGetValue(handle, out device) && Plugged.Contains(device)) return device;
            return null;
        }

        /// <summary>
        /// Bytes 1 to 7 of a report with '#' in byte 8 continue the command; any other report ends
        /// it with bytes 1 to 8, less trailing zeros.
        /// </summary>
        internal void Receive(byte[] report)
        {
            bool more = report[8] == '#';
            int end = more ? 8 : 9;
            while (!more && end > 1 && report[end - 1] == 0) end--;
            for (int i = 1; i < end; i++) _command += (char)report[i];
            if (more) return;

            string command = _command;
            _command = "";
            if (RawAnswers.Count > 0)
            {
                Send(RawAnswers.Dequeue());
                return;
            }
            string text = command.Substring(0, command.Length - 1);
            if (command[command.Length - 1] == Checksum(text)) Send(text + Checksum(text));
        }

        /// <summary>
        /// CRC-8 seeded 0xA1, each bit step crc = (crc &gt;&gt; 1) ^ 0x8C when the low bits of data
        /// and crc differ, else crc &gt;&gt;= 1; 'w' stands for a result of '#' or 0.
        /// </summary>
        private static char Checksum(string text)
        {
            byte crc = 0xA1;
            foreach (char c in text)
            {
                byte data = (byte)c;
                for (int bit = 0; bit < 8; bit++, data >>= 1)
                {
                    crc = (((data ^ crc) & 0x01) == 0x01) ? (byte)((crc >> 1) ^ 0x8C) : (byte)(crc >> 1);
                }
            }
            return (crc == '#' || crc == 0) ? 'w' : (char)crc;
        }

        /// <summary>
        /// Up to 8 chars go in one report, else 7-char chunks with '#' in byte 8 on all but the
        /// last; the rest is zero padding.
        /// </summary>
        private void Send(string text)
        {
            int chunk = text.Length <= 8 ? 8 : 7;
            int i = 0;
            do
            {
                byte[] report = new byte[ReportLength];
                for (int k = 0; k < chunk && i + k < text.Length; k++) report[k + 1] = (byte)text[i + k];
                i += chunk;
                if (i < text.Length) report[8] = (byte)'#';
                InputReports.Enqueue(report);
            }
            while (i < text.Length);
        }
    }
}
