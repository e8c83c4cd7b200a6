/*
 * Drives the whole program end to end: each test writes a camera description to a temporary file,
 * points WPD_STUB_CAMERAS at it, and calls Main through the assembly entry point while capturing
 * the console. It then checks the printed text and the exit code. The descriptions choose which
 * path the program must take to the shutter count and serial: device properties, Mon memory,
 * adjustment procedures or the CAMINFODATA block, plus a dropped link. Two tests call
 * Reader.ParseEvents directly on hand-built event records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace LicznikMigawki.Tests
{
    // Program's Main on the WPD stand-in, with a description that each test writes. The tests share
    // Reader's static fields, the environment and the console, so they stay in one class and run
    // one at a time.
    public class ProgramTests
    {
        const string EOS6D = "id=a\nname=Canon EOS 6D\ndescription=Aparat A\nmaker=Canon Inc.\nmodel=Canon EOS 6D\nversion=1.1.8\nserial=0000000011E1A300\nD1AC=23456\nD1AF=032021004321\n";

        /// <summary>
        /// The finally block restores the console and deletes the file even when Main throws, and
        /// it sets output there so the text printed before a failure is still returned.
        /// </summary>
        static int Start(string description, string[] args, out string output)
        {
            string path = Path.GetTempFileName();
            var console = Console.Out;
            var sw = new StringWriter();
            try
            {
                File.WriteAllText(path, description);
                Environment.SetEnvironmentVariable("WPD_STUB_CAMERAS", path);
                Console.SetOut(sw);
                // Main returns int, so the boxed result is unboxed; an exception inside Main
                // surfaces as a TargetInvocationException.
                return (int)typeof(Reader).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                File.Delete(path);
                output = sw.ToString();
            }
        }

        static string Run(string description, params string[] args)
        {
            string output;
            Assert.Equal(0, Start(description, args, out output));
            return output;
        }

        [Fact]
        public void ListsTheCameras()
        {
            // EOS6D ends with a newline, so the added newline makes a blank line, which starts a
            // second camera block; the list must be numbered 1 and 2 in file order.
            string o = Run(EOS6D + "\nid=b\nname=Canon EOS M50\ndescription=Aparat B\nmaker=Canon Inc.\n");
            Assert.Contains("1. Canon EOS 6D | Aparat A | Canon Inc.", o);
            Assert.Contains("2. Canon EOS M50 | Aparat B | Canon Inc.", o);
        }

        [Fact]
        public void ShowsTheCountAndSerialOfTheProperties()
        {
            string o = Run(EOS6D);
            Assert.Contains("Licznik migawki: 23456", o);
            Assert.Contains("Numer seryjny: 032021004321", o);
        }

        [Fact]
        public void ReadsTheCountFromMonMemory()
        {
            // With no D1AC or D1AF and no total key, only the Mon procedures are answered, so the
            // count can only come from the mon.1015 bytes.
            string o = Run("id=a\nmaker=Canon Inc.\nmodel=Canon EOS 5D Mark IV\nmon.1015=00 BC 55 00 00 00 00 00 00 00\n");
            Assert.Contains("Licznik migawki: 48213", o);
            Assert.DoesNotContain("RequestDevicePropValue", o);
        }

        [Fact]
        public void ReadsTheCountAndSerialOfCamInfoData()
        {
            string o = Run("id=a\nmaker=Canon Inc.\nmodel=Canon EOS M50\ntotal=15873\nprocserial=083052001122\n");
            Assert.Contains("Licznik migawki: 15873", o);
            Assert.Contains("Numer seryjny: 083052001122", o);
            o = Run("id=a\nmaker=Canon Inc.\nmodel=Canon EOS M50\ntotal=15873\nrefuses=GetTotalShootCount\n");
            Assert.Contains("Licznik migawki: 15873", o);
        }

        [Fact]
        public void ReportsADroppedLink()
        {
            string o = Run("id=a\nmaker=Canon Inc.\nmodel=Canon EOS 7D Mark II\ndrops=D1AC\n");
            Assert.Contains("Aparat zerwał połączenie", o);
        }

        [Fact]
        public void FailsWithoutTheCamera()
        {
            string o;
            // A description holding only a comment yields no camera; in the second run one camera
            // exists, so the argument 2 is out of range.
            Assert.Equal(1, Start("# brak aparatów\n", new string[0], out o));
            Assert.Contains("Nie znaleziono aparatu.", o);
            Assert.Equal(1, Start(EOS6D, new[] { "2" }, out o));
            Assert.Contains("Nie ma aparatu nr 2.", o);
        }

        /// <summary>
        /// Builds an event record: length and type as 4-byte values in machine byte order, followed
        /// by the payload bytes.
        /// </summary>
        static byte[] Record(uint len, uint type, params byte[] rest)
        {
            return BitConverter.GetBytes(len).Concat(BitConverter.GetBytes(type)).Concat(rest).ToArray();
        }

        [Fact]
        public void ParseEventsStopsAtABrokenOrEmptyRecordAndKeepsTheNewestValue()
        {
            var props = new Dictionary<uint, byte[]>();
            // Each record is 16 bytes: the header, property 0xD1AC as AC D1 00 00, and a 4-byte
            // value of 1 or 2.
            byte[] first = Record(16, 0xC189, 0xAC, 0xD1, 0, 0, 1, 0, 0, 0), second = Record(16, 0xC189, 0xAC, 0xD1, 0, 0, 2, 0, 0, 0);
            // The 8-byte record of type 0 ends the parse, so the trailing copy of first is not
            // counted, and the later value 2 replaces the earlier 1.
            Assert.Equal(2, Reader.ParseEvents(first.Concat(second).Concat(Record(8, 0)).Concat(first).ToArray(), props));
            Assert.Equal(new byte[] { 2, 0, 0, 0 }, props[Reader.ShutterCounter]);
            // A length of 4 is shorter than the 8-byte header, so parsing stops after the first
            // record.
            Assert.Equal(1, Reader.ParseEvents(first.Concat(Record(4, 0xC189)).Concat(first).ToArray(), props));
            // The third record claims 17 bytes where only 16 remain, so it is skipped; first
            // writes 1 over the 2 that props kept from the earlier calls.
            Assert.Equal(1, Reader.ParseEvents(first.Concat(Record(17, 0xC189, 0xAC, 0xD1, 0, 0, 3, 0, 0, 0)).ToArray(), props));
            Assert.Equal(new byte[] { 1, 0, 0, 0 }, props[Reader.ShutterCounter]);
        }

        [Fact]
        public void ReadsTheWholeDeviceInfoInSmallChunks()
        {
            Assert.Contains("Canon Inc. | Canon EOS 6D | firmware 1.1.8 | SN 0000000011E1A300", Run(EOS6D + "chunk=16\n"));
        }

        [Fact]
        public void FallsBackToTheAdjustmentProceduresWithoutMonMemory()
        {
            // Without Mon keys or counter properties, total=777 is only reachable through the
            // adjustment procedures.
            Assert.Contains("Licznik migawki: 777", Run("id=a\nmaker=Canon Inc.\nmodel=Canon EOS 80D\ntotal=777\n"));
        }

        [Fact]
        public void ShowsTheDeviceInfoSerialOfSixteenHexDigitsOnly()
        {
            string body = "id=a\nmaker=Canon Inc.\nmodel=Canon EOS 6D\nD1AC=1\nserial=";
            // The 16 hex digits are read as a number: 0x11E1A300 gives 300000000. With only 8
            // digits, the serial line stays empty.
            Assert.Contains("Numer seryjny: 300000000" + Environment.NewLine, Run(body + "0000000011E1A300\n"));
            Assert.Contains("Numer seryjny: " + Environment.NewLine, Run(body + "11E1A300\n"));
        }
    }
}
