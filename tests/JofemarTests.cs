/*
 * Runs the mapping tool and the kiosk's vending controller against a simulated machine process
 * that serves one end of a pty pair. StandIn starts that process and collects its output lines.
 * Mono starts any of the built executables from the test output directory, and Automap runs the
 * tool to completion and returns its exit code and error text. The kiosk test writes the
 * controller settings to the database and restores VMCPlatform afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GARVIDEX.TSV.BusinessLogicComponents;
using Xunit;

namespace TSV.Tests
{
    /// <summary>
    /// automap and the kiosk's JofemarV3_Tools_Multi on the Jofemar stand-in (stubs/JofemarStandIn)
    /// over a socat pty pair. The stand-in's machine has tray 1 with channels 0-2 and tray 3 with
    /// channels 0-3.
    /// </summary>
    public class JofemarTests
    {
        /// <summary>
        /// The test output directory, which holds the executables started here.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void AutomapWritesTheMachinesTraysAndChannels()
        {
            using (var machine = new StandIn())
            {
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
                File.WriteAllText(Path.Combine(dir, "81_map.txt"), ""); // must exist when the connection opens
                string error;
                // The arguments are the simulated machine's port and 1, and the tool must exit
                // with 0.
                Assert.Equal(0, Automap(machine.Port + " 1", dir, out error));
                // Logical tray 1 is the highest physical tray with channels; unmapped coils are 20,20.
                Assert.Equal(new[] { "11,3,0", "12,3,1", "13,3,2", "14,3,3", "21,1,0", "22,1,1", "23,1,2" },
                    File.ReadAllLines(Path.Combine(dir, "81_map.txt")).Where(l => !l.EndsWith(",20,20")));
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AutomapEndsWithUsageOnABadArgument()
        {
            string error;
            // Process exit codes on Unix run from 0 to 255, so a tool returning -1 ends with 255.
            // The cast to sbyte turns 255 back into -1.
            Assert.Equal(-1, (sbyte)Automap("-x /dev/null 1", Bin, out error));
            Assert.Contains("Usage:", error);
        }

        [Fact]
        public void KioskFetchesValidTraysAndVendsAnItem()
        {
            using (var machine = new StandIn())
            {
                // The empty map file is written to the working directory, as the automap test does
                // in its own directory.
                File.WriteAllText("81_map.txt", "");
                Db.SetMachineSetting("VMCControlCOMPort", machine.Port);
                Db.SetMachineSetting("DropSensorAttached", "JofemarV3_Tools_Multi.0=5000");
                Db.SetMachineSetting("VMCPlatform", "JofemarV3_Tools_Multi");
                try
                {
                    var vmc = new TSVMgr().VendManager.Vmc;
                    vmc.AutoMap(0);
                    // After AutoMap the controller reports two valid logical trays, which match
                    // the two physical trays that have channels.
                    Assert.Equal(new[] { "1", "2" }, vmc.FetchValidTrays(0));
                    // Coil 11 maps to tray 3, channel 0, and that is the vend the simulated
                    // machine reports in its output.
                    vmc.VendProduct(0, "11");
                    Assert.True(vmc.CheckDropSensor(0, 5000));
                    vmc.Deliver(0);
                    Assert.True(vmc.WaitForUnblockedDropSensor(0, 10000, id => { }));
                    Assert.Contains("vend tray 3 channel 0, 4 left", machine.Lines());
                }
                finally
                {
                    // Only VMCPlatform is restored. The port and drop-sensor settings stay as
                    // written.
                    Db.SetMachineSetting("VMCPlatform", "TestVMC"); // the seed's, which other tests expect
                }
            }
        }

        static Process Mono(string exe, string args, string dir)
        {
            // The executable path is quoted so that a directory containing spaces stays one
            // argument. All three streams are redirected so the caller can feed and read them.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args)
            {
                UseShellExecute = false, WorkingDirectory = dir,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
        }

        static int Automap(string args, string dir, out string error)
        {
            using (var p = Mono("automap.exe", args, dir))
            {
                p.StandardInput.Close(); // answers "Hit <ENTER> To Exit"
                // Standard output is read asynchronously while standard error is read to the end,
                // so neither pipe can fill up and block the tool.
                var output = p.StandardOutput.ReadToEndAsync();
                error = p.StandardError.ReadToEnd();
                // The 60 s limit keeps a hung tool from stalling the run, and the tool's output
                // goes into the failure message.
                Assert.True(p.WaitForExit(60000), "automap did not end: " + output.Result);
                return p.ExitCode;
            }
        }

        sealed class StandIn : Pty
        {
            readonly Process _machine;
            readonly List<string> _lines = new List<string>();

            public StandIn()
            {
                // Device is given to the simulated machine as its argument, while Port is the end
                // handed to the code under test.
                _machine = Mono("JofemarStandIn.exe", Device, Bin);
                _machine.OutputDataReceived += (o, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
                _machine.BeginOutputReadLine();
                // The constructor returns only after the process has printed its first line, which
                // is taken as the sign that it is ready.
                Devices.Until(() => Lines().Any());
            }

            public string[] Lines()
            {
                lock (_lines) return _lines.ToArray();
            }

            public override void Dispose()
            {
                // The process is killed before the base class releases the pty pair.
                _machine.Kill();
                base.Dispose();
            }
        }
    }
}
