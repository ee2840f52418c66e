/*
 * Runs each job of the command objects on both the BMP51Command and the FusionCommand that
 * PrinterTest opens, and checks the job's boolean result together with its effect. That effect is
 * a line in the printer's log, a change in its flash folder on the host, or a value read back.
 * xUnit builds a new instance for each test, so each test starts with its own temp folder, sockets
 * and open connections. Loops over Both repeat the same steps on each printer. Where the models
 * differ, the test calls m_BMP51 and m_BMP71 directly.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

#endregion

namespace PrintEngine.PipelineTransfer.Tests
{
    /// <summary>
    /// One test for each job of the two printers, against the stand-in printer
    /// </summary>
    public class JobTests : PrinterTest
    {
        [Fact]
        public void OpensAndClosesAGivenPort()
        {
            // Both connections are opened by the PrinterTest constructor, so Opened is already
            // true here; after Close, Open must reconnect on the same Port and Ready must get an
            // answer.
            foreach (IPipelineCommand printer in Both)
            {
                Assert.True(printer.Opened);
                // The reference comparison works because Both returns the very objects held in
                // m_BMP51 and m_BMP71, and Port is the socket path Connect built from the model
                // name.
                Assert.Equal(Path.Combine(m_Folder, printer == m_BMP51 ? "BMP51.sock" : "BMP71.sock"), printer.Port);
                Assert.True(printer.Close());
                Assert.False(printer.Opened);
                Assert.True(printer.Open());
                Assert.True(printer.Ready());
            }
        }

        [Fact]
        public void QueriesTheVersion()
        {
            // The version list holds the model name first and its version second; the out variable
            // is reused for the second printer.
            Assert.True(m_BMP51.QueryVersion(out String[] versionList));
            Assert.Equal(new[] { "BMP51", "1.0" }, versionList);
            Assert.True(m_BMP71.QueryVersion(out versionList));
            Assert.Equal(new[] { "BMP71", "1.0" }, versionList);
        }

        [Fact]
        public void ChecksTheDisk()
        {
            foreach (IPipelineCommand printer in Both)
            {
                Assert.True(printer.RunCheckDisk());
                // Log returns everything written since the fixture started, so Contains only
                // proves the entry appeared at some point, not that it came last.
                Assert.Contains("ch", Log(printer));
            }
        }

        [Fact]
        public void UpgradesThePrinter()
        {
            foreach (IPipelineCommand printer in Both)
            {
                // HostFile writes 5000 random bytes to host.bin, replacing any earlier file; the
                // log shows the byte count and the address as 0x followed by eight hex digits.
                Assert.True(printer.UpgradePrinter(0x00010000, HostFile(5000)));
                Assert.Contains("uF 5000 bytes at 0x00010000", Log(printer));
            }
        }

        [Fact]
        public void UpgradesTheCoProcessor()
        {
            // The BMP51 form takes a processor number (2 here), which appears in its log entry;
            // the BMP71 is called without one, and its entry carries only the size.
            Assert.True(m_BMP51.UpgradeCoProcessor(HostFile(5000), 2));
            Assert.Contains("uC 5000 bytes processor 2", Log(m_BMP51));
            Assert.True(m_BMP71.UpgradeCoProcessor(HostFile(300)));
            Assert.Contains("uC 300 bytes", Log(m_BMP71));
        }

        [Fact]
        public void Formats()
        {
            foreach (IPipelineCommand printer in Both)
            {
                // Something is put in the flash folder before each format, so that the empty check
                // afterwards proves the format removed it; Flash(printer, "") is the flash root
                // itself.
                Directory.CreateDirectory(Flash(printer, "labels"));
                Assert.True(printer.FormatDevice());
                Assert.Empty(Directory.GetFileSystemEntries(Flash(printer, "")));

                File.WriteAllText(Flash(printer, "a.txt"), "a");
                Assert.True(printer.FormatDeviceLow());
                Assert.Empty(Directory.GetFileSystemEntries(Flash(printer, "")));
            }
        }

        [Fact]
        public void Jumps()
        {
            foreach (IPipelineCommand printer in Both)
            {
                // Ready after the jump checks that the connection still answers.
                Assert.True(printer.Jump(0x00010000));
                Assert.True(printer.Ready());
                Assert.Contains("jA 0x00010000", Log(printer));
            }
        }

        [Fact]
        public void SendsAnEscapeHatch()
        {
            foreach (IPipelineCommand printer in Both)
            {
                Assert.True(printer.EscapeHatch(HostFile(5000)));
                Assert.True(printer.Ready());
                Assert.Contains("ep 5000 bytes", Log(printer));
            }
        }

        [Fact]
        public void RunsNorFlash()
        {
            foreach (IPipelineCommand printer in Both)
            {
                Assert.True(printer.NorFlash());
                Assert.Contains("rN", Log(printer));
            }
        }

        [Fact]
        public void ChecksReady()
        {
            foreach (IPipelineCommand printer in Both)
            {
                Assert.True(printer.Ready());
                Assert.Contains("ESC D", Log(printer));
            }
        }

        [Fact]
        public void SwitchesModesAndIdentifies()
        {
            // The BMP71 reports mode 1 while in printer mode and 2 after SetSystemMode, and
            // CurrentCmd holds the last mode command sent; the BMP51 throws NotSupportedException
            // for both calls.
            Assert.True(m_BMP71.Identification(out int mode));
            Assert.Equal(1, mode);
            Assert.True(m_BMP71.SetSystemMode());
            Assert.Equal(BMP71.COMMAND.SYSTEM_MODE, m_BMP71.CurrentCmd);
            Assert.True(m_BMP71.Identification(out mode));
            Assert.Equal(2, mode);
            Assert.True(m_BMP71.SetPrinterMode());
            Assert.Equal(BMP71.COMMAND.PRINTER_MODE, m_BMP71.CurrentCmd);
            Assert.True(m_BMP71.Identification(out mode));
            Assert.Equal(1, mode);

            Assert.Throws<NotSupportedException>(() => m_BMP51.SetSystemMode());
            Assert.Throws<NotSupportedException>(() => m_BMP51.Identification(out mode));
        }

        [Fact]
        public void ViewsTheLockAndIsRefusedAnUnlockCode()
        {
            foreach (IPipelineCommand printer in Both)
            {
                // The expected log text is built with the X8 format, e.g. a lock value of 0xAB
                // becomes 0x000000AB. The refused unlock code appears unpadded as 0x1234, and the
                // job returns false with LastError set to ERR_PIPELINE_INVALID_DATA.
                Assert.True(printer.ViewUnlock(out UInt32 lockVal));
                Assert.Contains(String.Format("aV 0x{0:X8}", lockVal), Log(printer));

                Assert.False(printer.SendUnlock(0x1234));
                Assert.Equal(ErrorCode.ERR_PIPELINE_INVALID_DATA, printer.LastError);
                Assert.Contains("aU 0x1234 refused", Log(printer));
            }
        }

        [Fact]
        public void ReadsAFile()
        {
            foreach (IPipelineCommand printer in Both)
            {
                Directory.CreateDirectory(Flash(printer, "labels"));
                File.Copy(HostFile(1300), Flash(printer, "labels/a.bin"));
                // Printer paths are absolute with a leading slash, while Flash takes a path
                // relative to the flash root; both name the same 1300-byte file.
                Assert.True(printer.ReadFile("/labels/a.bin", out byte[] file));
                Assert.Equal(File.ReadAllBytes(Flash(printer, "labels/a.bin")), file);
            }
        }

        [Fact]
        public void ViewsADirectory()
        {
            foreach (IPipelineCommand printer in Both)
            {
                Directory.CreateDirectory(Flash(printer, "labels/sub"));
                File.WriteAllText(Flash(printer, "labels/a.txt"), "a");
                Assert.True(printer.ViewDirectory("/labels", out String[] paths));
                // The listing holds bare names of both files and subdirectories, expected here as
                // a.txt before sub.
                Assert.Equal(new[] { "a.txt", "sub" }, paths);
            }

            // Only the BMP51 splits the listing into subdirectories and files, and it is given a
            // path without a leading slash; the BMP71's ViewFiles throws NotImplementedException.
            Assert.True(m_BMP51.ViewSubDirectories(@"labels", out List<String> subDirectories));
            Assert.Equal(new[] { "sub" }, subDirectories);
            Assert.True(m_BMP51.ViewFiles(@"labels", out List<String> files));
            Assert.Equal(new[] { "a.txt" }, files);
            Assert.Throws<NotImplementedException>(() => m_BMP71.ViewFiles("/labels", out files));
        }

        [Fact]
        public void AddsAndRemovesAFile()
        {
            foreach (IPipelineCommand printer in Both)
            {
                String hostPath = HostFile(5000);
                // The copy is checked by comparing the host file's bytes with the file that
                // appeared in the flash folder.
                Assert.True(printer.AddFile("/a.bin", hostPath));
                Assert.Equal(File.ReadAllBytes(hostPath), File.ReadAllBytes(Flash(printer, "a.bin")));
                Assert.True(printer.RemoveFile("/a.bin"));
                Assert.False(File.Exists(Flash(printer, "a.bin")));
            }
        }

        [Fact]
        public void CreatesAndRemovesADirectory()
        {
            foreach (IPipelineCommand printer in Both)
            {
                Assert.True(printer.CreateDirectory("/labels"));
                Assert.True(Directory.Exists(Flash(printer, "labels")));
                Assert.True(printer.RemoveDirectory("/labels"));
                Assert.False(Directory.Exists(Flash(printer, "labels")));
            }
        }

        [Fact]
        public void SetsTheClockFromTheHostAndReadsItBack()
        {
            foreach (IPipelineCommand printer in Both)
            {
                // SystemTime sets the printer clock from the host. The read-back string must parse
                // as yyyy/MM/dd HH:mm:ss, and the two-second window absorbs the lost fraction of a
                // second and the time between the calls. For example, 12:00:05 read back at host
                // time 12:00:05.9 gives 0.9 seconds.
                Assert.True(printer.SystemTime());
                Assert.True(printer.GetPrinterTime(out String time));
                DateTime printerTime = DateTime.ParseExact(time, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                Assert.InRange((DateTime.Now - printerTime).TotalSeconds, -2, 2);
            }
        }

        [Fact]
        public void SetsAndGetsTheKeyboard()
        {
            foreach (IPipelineCommand printer in Both)
            {
                // SetKeyboard(3) followed by GetKeyboard must return the same index, 3.
                Assert.True(printer.SetKeyboard(3));
                Assert.True(printer.GetKeyboard(out int keyboardIndex));
                Assert.Equal(3, keyboardIndex);
            }
        }

        [Fact]
        public void ResetsTheSystem()
        {
            // Reset is only tested on the BMP51; Ready afterwards shows that the connection is
            // still usable.
            Assert.True(m_BMP51.ResetSystem());
            Assert.True(m_BMP51.Ready());
            Assert.Contains("Rs", Log(m_BMP51));
        }
    }
}
