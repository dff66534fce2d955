using HID_Test_Application;
using Xunit;

namespace DorreZo.Tests
{
    /// <summary>
    /// Each job through GlobCom as a COM client calls it. One class, because the stand-in
    /// controller is shared state.
    /// </summary>
    public class GlobComTests
    {
        private static GlobCom Found()
        {
            GlobCom globCom = new GlobCom();
            Assert.Equal(1, globCom.FindTheUniversalControl(0));
            return globCom;
        }

        [Fact]
        public void FindGivesOneOnlyForAPluggedId()
        {
            Assert.Equal(1, new GlobCom().FindTheUniversalControl(0));
            Assert.Equal(0, new GlobCom().FindTheUniversalControl(5));
        }

        [Fact]
        public void InitDllDropsAReplyThatNobodyRead()
        {
            GlobCom globCom = Found();
            globCom.WriteOnly("A");
            globCom.initDll();
            globCom.WriteOnly("B");
            Assert.Equal("B", globCom.ReadSync());
        }

        [Fact]
        public void CommandComesBack()
        {
            GlobCom globCom = Found();
            globCom.WriteOnly("1stt350");
            Assert.Equal("1STT350", globCom.ReadSync());
            globCom.WriteOnly("SET 12 POSITION 4000 SPEED 250");
            Assert.Equal("SET 12 POSITION 4000 SPEED 250", globCom.ReadSync());
        }

        [Fact]
        public void ReadSyncErrorPaths()
        {
            GlobCom globCom = Found();
            UniControl controller = UniControl.Plugged[0];

            UniControl.Plugged.Remove(controller);
            try
            {
                globCom.WriteOnly("1STT350");
                Assert.Equal("ErrD1llCalc", globCom.ReadSync());
            }
            finally
            {
                UniControl.Plugged.Insert(0, controller);
            }

            // Sends one command that the controller answers with the given raw answers.
            System.Func<string[], string> answeredWith = raw =>
            {
                foreach (string answer in raw) controller.RawAnswers.Enqueue(answer);
                globCom.WriteOnly("1STT350");
                return globCom.ReadSync();
            };
            // "OK" has CRC-8 0xCF, so 'x' is a bad checksum.
            Assert.Equal("1STT350", answeredWith(new[] { "OKx" }));
            // A resend that succeeded leaves the next command its own resend.
            Assert.Equal("1STT350", answeredWith(new[] { "OKx" }));
            Assert.Equal("ErrD1llCRC", answeredWith(new[] { "OKx", "OKx" }));
            Assert.Equal("ErrD1llNoreply", answeredWith(new[] { "", "" }));
            Assert.Equal("7ab", answeredWith(new[] { "7abc" }));
            Assert.Equal("mtcDllErrorT", answeredWith(new[] { "mtcDllErrorTO" }));
        }

        [Fact]
        public void ChecksumOfHashGoesOutAsW()
        {
            GlobCom globCom = Found();
            // The CRC-8 of "HU" is '#'.
            globCom.WriteOnly("HU");
            Assert.Equal("HU", globCom.ReadSync());
        }
    }
}
