using System;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    internal class TCPLink
    {
        public enum TCPEvent
        {
            Connected, Disconnected, Message
        }

        public class TCPMessage : EventArgs
        {
            public TCPEvent TCPEvent { get; set; }
            public int Application { get; set; }
            public int Opcode { get; set; }
            public byte[] Data { get; set; }
            public override string ToString()
            {
                return string.Format("{0} {1} {2}", TCPEvent, Opcode, Encoding.ASCII.GetString(Data));
            }
        }
        
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private TcpClient _client = new TcpClient();
        private NetworkStream _stream;
        private Thread _thread;
        public event EventHandler<TCPMessage> TCPEventCb;
        public int Port { get; set; }
        public string Host { get; set; }

        public bool IsConnected
        {
            // _client is set to null by CloseClient until the reader thread creates a new client.
            get { return _client != null && _client.Connected; }
        }

        public TCPLink()
        {
            XmlConfigurator.Configure();
            Log.Enter("TCPLink::TCPLink()");
            Host = "127.0.0.1";
            Port = 9000;
        }

        public void Activate()
        {
            Log.Enter("TCPLink::Activate()");
            StartProcessor();
        }

        public void SendMessage(uint opcode, byte[] data, uint dataLen)
        {
            Log.Enter(string.Format("TX {0} {1}", opcode, Encoding.ASCII.GetString(data, 0, (int)dataLen)));
            // The length includes the 6 header bytes and is cut to 16 bits; with opcode 0x0102 and
            // 3 data bytes the header is 09 00 01 00 02 01.
            var total = dataLen + 6;
            var msg = new byte[6 + dataLen];
            msg[0] = (byte)(total & 0xff);
            msg[1] = (byte)((total >> 8) & 0xff);
            // The application field sent is always 1.
            msg[2] = 0x1;
            msg[3] = 0x0;
            msg[4] = (byte)(opcode & 0xff);
            msg[5] = (byte)((opcode >> 8) & 0xff);
            // dataLen must not exceed data.Length, or Array.Copy throws before anything is
            // written.
            Array.Copy(data, 0, msg, 6, dataLen);
            _stream.Write(msg, 0, (int)total);
        }

        private void OnTCPEvent(TCPMessage e)
        {
            // Make a temporary copy of the event to avoid possibility of
            // a race condition if the last subscriber unsubscribes
            // immediately after the null check and before the event is raised.
            EventHandler<TCPMessage> handler = TCPEventCb;

            if (handler != null)
            {
                try
                {
                    handler(this, e);
                }
                catch (Exception err)
                {
                    Log.Error("Exception on tcp event cb" + err.Message, err);
                    // Rethrowing inside the read loop sends control to its catch, which reports
                    // Disconnected and reconnects; the Connected and Disconnected calls wrap this
                    // in empty catches.
                    throw;
                }
            }
        }

        private short ToInt16(byte[] buf, int ofs = 0)
        {
            // Little-endian: bytes 09 00 give 9; values above 0x7FFF become negative after the
            // cast to short.
            return (short)(buf[ofs + 1] * 0x100 + buf[ofs]);
        }

        private int ToRead(byte[] buf, int len)
        {
            // Until the first two bytes are in, 6 bytes are requested so the header can be read.
            if (len == 0 || len == 1) return 6;
            var expected = ToInt16(buf); 
            if (expected < 2) throw new System.IO.InvalidDataException("Valid messages must be at least 6 bytes long");
            // Compared against the 1500-byte receive buffer.
            if (expected > buf.Length) throw new System.IO.InternalBufferOverflowException("Message would overflow our read buffer");
            // Remaining bytes of the frame: a header of 9 with 6 bytes read gives 3, and at 9 it
            // gives 0, which ends ReadMessage's loop; a length below the bytes already read gives
            // a negative value, which also ends it.
            return expected - len;
        }

        int ReadMessage(byte[] buf)
        {
            var pos = 0;
            for (var toRead = ToRead(buf, pos); toRead > 0; toRead = ToRead(buf, pos))
            {
                // Never asks for more than the frame still needs, so the next frame's bytes stay
                // in the stream.
                var inBuf = _stream.Read(buf, pos, toRead);
                if (inBuf == 0)
                {
                    // A zero-byte read means the peer closed the connection; the exception leads
                    // the caller to reconnect.
                    throw new System.IO.EndOfStreamException();
                }
                pos += inBuf;
            }
            return pos;
        }

        private void StartProcessor()
        {
            ThreadStart start = delegate {
                // One receive buffer is reused for every frame; the data is copied out so each
                // handler gets its own array.
                var buf = new byte[1500];
                while (true)
                {
                    try
                    {
                        Log.DebugFormat("Attempt to connect to {0}:{1}", Host, Port);
                        if (_client == null)
                            _client = new TcpClient();
                        // Any connect failure is logged and retried after 5 seconds, without
                        // limit.
                        _client.Connect(Host, Port);
                        _stream = _client.GetStream();
                        Log.Debug("Connected to " + Host + ":" + Port);
                        try
                        {
                            OnTCPEvent(new TCPMessage { TCPEvent = TCPEvent.Connected });
                        }
                        catch { }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Failed to connect " + e.Message, e);
                        Thread.Sleep(5000);
                        continue;
                    }
                    while (true)
                    {
                        try
                        {
                            var bytesRead = ReadMessage(buf);
                            // Max keeps the length at zero when a frame is shorter than its
                            // header.
                            var databuf = new byte[Math.Max(bytesRead - 6, 0)];
                            Array.Copy(buf, 6, databuf, 0, databuf.Length);
#pragma warning disable 618
                            // Application and opcode are read from header bytes 2-3 and 4-5.
                            var sq = new TCPMessage { Application = ToInt16(buf, 2), Opcode = ToInt16(buf, 4), Data = databuf, TCPEvent = TCPEvent.Message };
#pragma warning restore 618
                            Log.DebugFormat("RX {0} {1}", sq.Opcode, Encoding.ASCII.GetString(databuf));
                            OnTCPEvent(sq);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Failed to read from stream. Re-open." + e.Message, e);
                            try
                            {
                                OnTCPEvent(new TCPMessage { TCPEvent = TCPEvent.Disconnected });
                            }
                            catch { }
                            // After closing, the inner loop exits and the outer loop opens a new
                            // connection.
                            CloseClient();
                            break;
                        }
                    }
                }
            };
            _thread = new Thread(start) { IsBackground = true };
            // The thread is marked background, so it does not keep the process running.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        private void CloseClient()
        {
            try
            {
                try
                {
                    // Waits up to 5 seconds for queued data to be sent before closing; errors are
                    // discarded so the client is still closed.
                    _stream.Close(5000);
                }
                catch { }
            }
            finally
            {
                // The fields are nulled in finally blocks, so IsConnected turns false and the next
                // connect attempt creates a new TcpClient even when closing threw.
                _stream = null;
            }
            try
            {
                try
                {
                    _client.Close();
                }
                catch { }
            }
            finally
            {
                _client = null;
            }
        }
    }
}
