using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Aardvark;
using GARVIDEX.HID.LockInterfaceDevice;
using GARVIDEX.TSV.BusinessLogicComponents;
using WSTransFirst;
using Xunit;

namespace TSV.Tests
{
    public class LibraryTests
    {
        // 001: the Windows Paylink driver hands these blocks [In] to aesimhei.dll and reads back what
        // the native side wrote, which works only on a pinned (blittable) block in the native layout.
        [Theory]
        [InlineData(typeof(MHE.Event), "AES_EventDetailBlock")]
        [InlineData(typeof(MHE.Dispenser), "AES_DispenserBlock")]
        public void MheBlocksArePinnedInTheLayoutOfTheLinuxDriversBlocks(Type block, string linuxBlock)
        {
            var linux = typeof(TSVMgr).Assembly.GetType("GARVIDEX.TSV.HardwareComponents.PaylinkLinuxDriver+" + linuxBlock);
            Assert.Equal(Marshal.SizeOf(linux), Marshal.SizeOf(block));
            foreach (var field in linux.GetFields())
                Assert.Equal(Marshal.OffsetOf(linux, field.Name), Marshal.OffsetOf(block, field.Name));
            GCHandle.Alloc(Activator.CreateInstance(block), GCHandleType.Pinned).Free();
        }

        // 003: the lock board as TelnotoControl sets it up; no board is attached here.
        private static LID LockBoard()
        {
            var lid = new LID { NoOfNodes = 3, ProductID = "003F", VendorID = "04D8" };
            Assert.False(lid.Connect());
            return lid;
        }

        [Fact]
        public void NodeCommandsWithoutTheLockBoardFailAsDeviceNotFound()
        {
            Assert.Equal("Device not Found", Assert.Throws<Exception>(() => LockBoard().Bays[0].Unlock()).Message);
        }

        [Fact]
        public void NoReplyFromTheLockBoardIsAFailedReply()
        {
            Assert.Null(LockBoard().ReadData(0x84, new byte[] { 0x00, 0x84 }, null));
        }

        // 010: the gateway's addresses are fixed in the code; the default proxy setting sends its
        // requests to a port on this machine where nothing listens.
        [Fact]
        public void AnUnreachableGatewayIsCommsErrorAndBusy()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();
            try
            {
                var tf = new WsTransFirst(WsTransFirst.Mode.Certification, 5);
                string tranNr, reason;
                Assert.Equal(WsTransFirst.AuthRespClass.CommsError,
                    tf.AuthorizeByTrack2(1250, ";4111111111111111=25121011234567890?", "JOHN DOE", 0, null, null, out tranNr, out reason));
                Assert.Null(tranNr);
                Assert.Equal(VoidAuthStatus.Busy, tf.VoidAuthorization("123456"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }
}
