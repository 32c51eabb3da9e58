// Stand-in for a small Jofemar TOOLS V3 vending machine (a plain stand-in for the device, not its
// firmware), so that automap and the kiosk (VMCPlatform JofemarV3_Tools_Multi) run without one.
// It is machine 0x81 on one end of a socat pseudo-terminal pair and answers the frames that
// JofemarV3Tools sends: STX '0' '0' address type p1 p2 [text] check check ETX; ACK/NAK, and ACK
// plus a status byte for S. Its trays hold channels 0.. with five items each; a vend keeps the
// machine busy ('1'), then waits for removal ('O'), then is ready ('0'). The pty is opened as a
// file: Mono's SerialPort cannot open a pty (Open sets DTR, which a pty refuses).
// Usage: mono JofemarStandIn.exe <pty> [tray:channels ...]   (default 1:3 3:4)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JofemarStandIn
{
    class Program
    {
        const byte STX = 2, ETX = 3, ACK = 6, NAK = 0x15, Address = 0x81;
        static readonly Dictionary<int, int[]> Trays = new Dictionary<int, int[]>();
        static DateTime _busyUntil, _removeUntil;
        static char _result = '0';
        static FileStream _port;
        static readonly string[] DefaultTrays = { "1:3", "3:4" };

        static void Main(string[] args)
        {
            var layout = args.Length > 1 ? args.Skip(1).ToArray() : DefaultTrays;
            foreach (var tray in layout)
            {
                var t = tray.Split(':');
                Trays[int.Parse(t[0])] = Enumerable.Repeat(5, int.Parse(t[1])).ToArray();
            }
            _port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Console.WriteLine("JofemarStandIn on {0}: trays {1}", args[0], string.Join(" ", layout));
            var frame = new List<byte>();
            var buffer = new byte[64];
            int n;
            while ((n = _port.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < n; i++)
                {
                    if (buffer[i] == STX) frame.Clear();
                    frame.Add(buffer[i]);
                    if (buffer[i] == ETX && frame[0] == STX && frame.Count >= 10) Answer(frame.ToArray());
                }
            }
        }

        static byte Sum(IEnumerable<byte> bytes)
        {
            return bytes.Aggregate((byte)0, (s, b) => (byte)(s + b));
        }

        static char Status()
        {
            return DateTime.Now < _busyUntil ? '1' : DateTime.Now < _removeUntil ? 'O' : _result;
        }

        static void Answer(byte[] f)
        {
            if (f[3] != Address) return; // no such machine on the bus
            var sum = Sum(f.Take(f.Length - 3));
            if (f[f.Length - 3] != (sum | 0xf0) || f[f.Length - 2] != (sum | 0x0f))
            {
                Send(NAK);
                return;
            }
            char type = (char)f[4], p1 = (char)f[5];
            Console.WriteLine("{0} {1:X2} {2:X2}", type, f[5], f[6]);
            switch (type)
            {
                case 'S':
                    Send(ACK, (byte)Status());
                    break;
                case 'C':
                    switch (p1)
                    {
                        case 't': Packet(p1, "05.00"); break;
                        case 'P': Packet(p1, "1.00    "); break;
                        case 'S': Packet(p1, ("01O".IndexOf(Status()) < 0 ? Status().ToString() : "") + "0"); break; // faults, then '0'
                        case 'C': Packet(p1, ChannelState(f[6] / 10 - 10, f[6] % 10)); break;
                        default: Send(NAK); break;
                    }
                    break;
                case 'V':
                case 'M':
                    Send(ACK);
                    if (f[5] != 0x80) Vend(f[5] - 0x8a, f[6] - 0x80);
                    break;
                case 'N':
                    Send(ACK);
                    Start(1500, 2000, '0');
                    break;
                case 'R':
                    Send(ACK);
                    Start(1000, 0, '0');
                    break;
                case 'D':
                    Send(ACK);
                    Console.WriteLine("display [{0}] [{1}]", Encoding.ASCII.GetString(f, 6, 16), Encoding.ASCII.GetString(f, 22, 16));
                    break;
                case 'L':
                case 'P':
                case 'G':
                case 'O':
                case 'E':
                    Send(ACK);
                    break;
                default:
                    Send(NAK);
                    break;
            }
        }

        static string ChannelState(int tray, int channel)
        {
            int[] channels;
            if (!Trays.TryGetValue(tray, out channels) || channel >= channels.Length) return "D";
            return channels[channel] > 0 ? "C" : "A";
        }

        static void Vend(int tray, int channel)
        {
            int[] channels;
            if (!Trays.TryGetValue(tray, out channels)) Start(0, 0, '2');
            else if (channel >= channels.Length) Start(0, 0, '3');
            else if (channels[channel] == 0) Start(0, 0, '4');
            else
            {
                channels[channel]--;
                Console.WriteLine("vend tray {0} channel {1}, {2} left", tray, channel, channels[channel]);
                Start(1500, 2000, '0');
            }
        }

        static void Start(int busyMs, int removeMs, char result)
        {
            _busyUntil = DateTime.Now.AddMilliseconds(busyMs);
            _removeUntil = _busyUntil.AddMilliseconds(removeMs);
            _result = result;
        }

        static void Packet(char check, string data)
        {
            var body = new List<byte> { STX, Address, (byte)'C', (byte)check };
            body.AddRange(Encoding.ASCII.GetBytes(data));
            var sum = Sum(body);
            body.AddRange(new[] { (byte)(sum | 0xf0), (byte)(sum | 0x0f), ETX });
            Send(body.ToArray());
        }

        static void Send(params byte[] bytes)
        {
            _port.Write(bytes, 0, bytes.Length);
            _port.Flush();
        }
    }
}
