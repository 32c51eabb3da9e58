/*
 * Command-line tool that opens one or two machine ids on the given port through JofemarV3Tools and
 * runs AutoMap on each, printing mapping progress to the console. Main first reads the -t and -p
 * options, then takes the port and a machine selector. The optional tray and the platform name are
 * kept in static fields, which ShowStatus and the connection calls read. ShowStatus is attached to
 * MapStatus before any connection opens and detached before the connection closes. The exit code
 * is 0 when the run ends normally and -1 on bad arguments or a caught exception.
 */
using System;
using log4net;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;

namespace automap {
    class Program {
        /// <summary>
        /// Logger keyed to Program, which reflection finds as the declaring type of the running
        /// method.
        /// </summary>
        static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Spinner frames; _spindex keeps its value across ShowStatus calls, so each Checking or
        /// Spinning event shows the next frame.
        /// </summary>
        static readonly char[] _spinSet = { '-', '\\', '|', '/' };
        static int _spindex;

        /// <summary>
        /// Set only by -t. When it stays null, AutoMap gets null for its tray argument and Begin
        /// prints no single-tray line.
        /// </summary>
        public static byte? OnlyLogicalTray;

        /// <summary>
        /// Stays null unless -p is given, and is passed unchanged to every OpenConnection call.
        /// </summary>
        static string platformName;

        static int Main(String[] args) {
            // Reads the log4net settings from the application configuration file before the first
            // log call.
            log4net.Config.XmlConfigurator.Configure();

            Log.Info("automap (C) 2015 GARVIDEX,Inc.");

            // Two arguments are the fewest that can hold the port and the selector; options raise
            // that count, and the later check catches that case.
            if (args.Length < 2) {
                Usage();
                return -1;
            }

            OnlyLogicalTray = null;

            var i = 0;

            // Options must come first. The loop stops at the first argument that is shorter than
            // two characters or does not start with a dash, leaving i on the port. For example,
            // '-t 3 COM4 1' ends the loop with i = 2.
            for (; i < args.Length; i++) {
                if (args[i].Length < 2)
                    break;
                if (!args[i].Substring(0, 1).Equals("-"))
                    break;
                // Each option consumes its value by moving i one extra step.
                switch (args[i]) {
                    case "-t":
                        // Byte.Parse throws FormatException or OverflowException for text outside
                        // 0..255. This runs outside the try, so such an exception is not caught by
                        // Main.
                        OnlyLogicalTray = Byte.Parse(args[i + 1]);
                        ++i;
                        break;

                    case "-p":
                        platformName = args[i + 1];
                        ++i;
                        break;

                    // Any other dash argument of two or more characters, such as '-x', ends the
                    // run with usage and -1.
                    default:
                        Console.Error.WriteLine("Unknown option: " + args[i]);
                        Usage();
                        return -1;
                }
            }

            // Both the port at i and the selector at i + 1 are required. With '-t 3 COM4' alone, i
            // + 1 = 3 equals Length 3, so usage is shown.
            if (i + 1 >= args.Length) {
                Usage();
                return -1;
            }

            // Subscribing before any connection or mapping call means every MapStatus event that
            // those calls raise reaches ShowStatus.
            var jt = new JofemarV3Tools(args[i/*comPort*/], null);
            jt.MapStatus += ShowStatus;

            try {
                // Selector '1' uses id 129 and '2' uses id 130. Any other text matches no case,
                // maps nothing and still reaches the normal exit with 0.
                switch (args[i + 1]) {
                    case "1":
                        jt.OpenConnection(129, platformName);
                        // The byte? tray is widened to int?, and stays null when -t was not given.
                        jt.AutoMap(129, OnlyLogicalTray == null ? null : (int?)OnlyLogicalTray.Value);
                        break;

                    case "2":
                        jt.OpenConnection(130, platformName);
                        jt.AutoMap(130, OnlyLogicalTray == null ? null : (int?)OnlyLogicalTray.Value);
                        break;

                    // '*' opens both connections before mapping either, then maps 129 completely
                    // before starting 130.
                    case "*":
                        jt.OpenConnection(129, platformName);
                        jt.OpenConnection(130, platformName);
                        jt.AutoMap(129, OnlyLogicalTray == null ? null : (int?)OnlyLogicalTray.Value);
                        jt.AutoMap(130, OnlyLogicalTray == null ? null : (int?)OnlyLogicalTray.Value);
                        break;
                }
            }
            catch (Exception ex) {
                // Any exception from connecting or mapping is logged and returns -1 at once, so
                // the unsubscribe and CloseConnection below run only after a normal pass.
                Log.Error("Mapping failed", ex);
                return -1;
            }

            // Detached before CloseConnection, which reverses the order of setup.
            jt.MapStatus -= ShowStatus;
            jt.CloseConnection();

            Console.WriteLine("Hit <ENTER> To Exit");
            // ReadKey(true) returns on the next key press and does not echo the key.
            Console.ReadKey(true);
            Console.WriteLine("All done.");

            return 0;
        }

        /// <summary>
        /// Turns each MapStatus event into one console line; only Checking and Spinning overwrite
        /// the current line instead of ending it.
        /// </summary>
        static void ShowStatus(object source, MapStatusArgs e) {
            switch (e.MapStatus) {
                case MapStatus.Begin:
                    // MachineNumber is printed plus one, so a MachineNumber of 0 shows as '#1'.
                    Console.WriteLine("\nAUTOMAP MACHINE #{0} JOFEMAR FIRMWARE {1}\n", e.MapInfo.MachineNumber + 1, e.MapInfo.MachineVersion);
                    if (OnlyLogicalTray != null) Console.WriteLine("[!] SINGLE TRAY MAP      TRAY {0}", OnlyLogicalTray.Value);
                    break;

                case MapStatus.Checking:
                case MapStatus.Spinning:
                    // The line ends in '\r' without a newline, so the next write starts at column
                    // zero; the trailing spaces cover longer text left by earlier output.
                    Console.Write("[" + _spinSet[_spindex] + "] CHECKING...          TRAY {0} CHANNEL {1}                 \r",
                                  e.MapInfo.Tray, e.MapInfo.Channel);
                    // Cycles through 0, 1, 2, 3 and back: at 3, (3 + 1) % 4 = 0.
                    _spindex = (_spindex + 1)%_spinSet.GetLength(0);
                    break;

                case MapStatus.InvalidTray:
                    Console.WriteLine("[X] NO TRAY              TRAY {0}", e.MapInfo.Tray);
                    break;

                case MapStatus.ValidTrayChannel:
                    // Each colored line is followed by ResetColor, so later output goes back to
                    // the console's default color.
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("[+] VALID CHANNEL FOUND  TRAY {0} CHANNEL {1}", e.MapInfo.Tray, e.MapInfo.Channel);
                    Console.ResetColor();
                    break;

                case MapStatus.InvalidChannel:
                    Console.WriteLine("[-] INVALID CHANNEL      TRAY {0} CHANNEL {1}", e.MapInfo.Tray, e.MapInfo.Channel);
                    break;

                // Vend events print nothing but still need a case, or they would reach default and
                // throw.
                case MapStatus.Vend:
                    break;

                case MapStatus.ErrorWillRetry:
                    // Of all the cases, only retryable errors beep.
                    Console.Beep();
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[;] ERROR WILL RETRY     TRAY {0} CHANNEL {1} ERROR {2}", e.MapInfo.Tray, e.MapInfo.Channel, e.MapInfo.EventName);
                    Console.ResetColor();
                    break;

                case MapStatus.ErrorFailed:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[;] ERROR-FAIL           TRAY {0} CHANNEL {1} ERROR {2}", e.MapInfo.Tray, e.MapInfo.Channel, e.MapInfo.EventName);
                    Console.ResetColor();
                    break;

                case MapStatus.ErrorAbort:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[;] ERROR-ABORT          TRAY {0} CHANNEL {1} ERROR {2}", e.MapInfo.Tray, e.MapInfo.Channel, e.MapInfo.EventName);
                    Console.ResetColor();
                    break;

                case MapStatus.Map:
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("[%] COIL MAPPED          TRAY {0} CHANNEL {1} => COIL {2}",
                                      e.MapInfo.Tray, e.MapInfo.Channel, e.MapInfo.Coil);
                    Console.ResetColor();
                    break;

                case MapStatus.WriteMap:
                    Console.WriteLine("[.] MAPPING COMPLETED    TOTAL TRAYS {0} TOTAL CHANNELS {1}",
                                      e.MapInfo.TotalTraysMapped, e.MapInfo.TotalChannelsMapped);
                    break;

                case MapStatus.WriteMapError:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[.] FAILED WRITE MAP!!!  TOTAL TRAYS {0} TOTAL CHANNELS {1}",
                                      e.MapInfo.TotalTraysMapped, e.MapInfo.TotalChannelsMapped);
                    Console.ResetColor();
                    break;

                case MapStatus.End:
                    Console.WriteLine("[.] EXIT.");
                    break;

                // WaitIdle is the one MapStatus member with no case, so it lands here and the
                // exception goes back to whatever raised the event.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Writes to standard error, like the unknown-option message.
        /// </summary>
        static void Usage() {
            Console.Error.WriteLine("Usage: .\\automap [-t 1..19] [-p platformName] <comPort> [1|2|*]");
        }
    }
}
