/*
 * Checks that Log.WriteToLog appends exactly one line of the form "timestamp - message" to
 * Errors.txt in the logging library's own directory.
 */
using System;
using System.IO;
using System.Linq;
using GARVIDEX.Utilities;
using Xunit;

namespace TSV.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void WriteToLogAppendsOneStampedLineBesideTheLibrary()
        {
            var file = Path.GetDirectoryName(typeof(Log).Assembly.Location) + @"\" + "Errors.txt";
            // Counting the lines first lets the test pass even when the file already holds
            // entries.
            var before = File.Exists(file) ? File.ReadAllLines(file).Length : 0;

            Log.WriteToLog("coil 12 jammed");

            var lines = File.ReadAllLines(file);
            Assert.Equal(before + 1, lines.Length);
            Assert.EndsWith(" - coil 12 jammed", lines.Last());
            // The text before the first " - " must parse as a date and time.
            Assert.True(DateTime.TryParse(lines.Last().Substring(0, lines.Last().IndexOf(" - ")), out _));
        }
    }
}
