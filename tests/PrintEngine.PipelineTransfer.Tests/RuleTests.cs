/*
 * Tests the connection rules the jobs depend on. The default constructors must find the printer by
 * its Vid/Pid string, and a missing socket must fail open, write and read with distinct error
 * codes. A refused request must leave the connection open, while a printer that hangs up or stays
 * silent must give ERR_PIPELINE_LOST or ERR_PIPELINE_READ_TIMEOUT. Opened shows whether the pipe
 * was closed.
 */
#region Using Directives

using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using PrintEngine.PipelineTransfer.BMP51;
using PrintEngine.PipelineTransfer.BMP71;
using Printer;
using Xunit;

#endregion

namespace PrintEngine.PipelineTransfer.Tests
{
    /// <summary>
    /// Tests of the Pipeline's rules that the jobs rest on
    /// </summary>
    public class RuleTests : PrinterTest
    {
        [Fact]
        public void DefaultConstructorsFindThePrinterByVidPid()
        {
            foreach (String model in new[] { "BMP51", "BMP71" })
            {
                // The default constructors expect a socket named by the model's Vid/Pid string in
                // the system temp folder, so the StandInPrinter is started there rather than in
                // m_Folder.
                String port = Path.Combine(Path.GetTempPath(), model == "BMP51" ? "Vid_0e2e&Pid_000B" : "Vid_0e2e&Pid_0302");
                // Disposing the StandInPrinter at the end of each pass releases its socket before
                // the next model starts.
                using (StandInPrinter standIn = new StandInPrinter(model, port, m_Folder, new StringWriter()))
                {
                    standIn.Start();
                    IPipelineCommand printer = (model == "BMP51") ? new BMP51Command() : new FusionCommand();
                    Assert.Equal(port, printer.Port);
                    Assert.True(printer.Open());
                    Assert.True(printer.QueryVersion(out String[] versionList));
                    Assert.Equal(model, versionList[0]);
                    Assert.True(printer.Close());
                }
            }
        }

        [Fact]
        public void OpenWithNoPrinterFails()
        {
            // Nothing listens on none.sock. Open fails with ERR_PIPELINE_OPEN_FAILED and a nonzero
            // OS error code, and a following command fails at writing with
            // ERR_PIPELINE_WRITE_FAILED.
            String port = Path.Combine(m_Folder, "none.sock");
            foreach (IPipelineCommand printer in new IPipelineCommand[] { new BMP51Command(port, "none"), new FusionCommand(port) })
            {
                Assert.False(printer.Open());
                Assert.False(printer.Opened);
                Assert.Equal(ErrorCode.ERR_PIPELINE_OPEN_FAILED, printer.LastError);
                Assert.NotEqual(0, printer.LastWin32ErrorCode);
                Assert.False(printer.Jump(0));
                Assert.Equal(ErrorCode.ERR_PIPELINE_WRITE_FAILED, printer.LastError);
            }

            // A Pipeline that was never opened returns a single failed read result and sets
            // ERR_PIPELINE_LOST.
            Pipeline pipeline = new Pipeline(port, "none");
            Assert.False(Assert.Single(pipeline.Read(4)).Success);
            Assert.Equal(ErrorCode.ERR_PIPELINE_LOST, pipeline.LastError);
        }

        [Fact]
        public void ReadingAMissingFileFails()
        {
            foreach (IPipelineCommand printer in Both)
            {
                // A refused read gives false, a null buffer and ERR_PIPELINE_INVALID_DATA, and
                // Ready afterwards shows the connection stayed open.
                Assert.False(printer.ReadFile("/missing.txt", out byte[] file));
                Assert.Null(file);
                Assert.Equal(ErrorCode.ERR_PIPELINE_INVALID_DATA, printer.LastError);
                Assert.True(printer.Ready());
            }
        }

        [Fact]
        public void APrinterThatHangsUpEndsTheNextCommand()
        {
            foreach (IPipelineCommand printer in Both)
            {
                // After HangUp disposes the printer's end, the next command fails and Opened turns
                // false.
                HangUp(printer);
                Assert.False(printer.QueryVersion(out String[] versionList));
                Assert.False(printer.Opened);
            }
        }

        [Fact]
        public async Task ASilentPrinterTimesOutAndAHangUpDuringTheReadClosesThePipe()
        {
            String port = Path.Combine(m_Folder, "silent.sock");
            // A bare sequenced-packet listener that never replies is used, so the read has to time
            // out; Accept after Open completes the connection.
            using (Socket listener = new Socket(AddressFamily.Unix, SocketType.Seqpacket, ProtocolType.Unspecified))
            {
                listener.Bind(new UnixDomainSocketEndPoint(port));
                listener.Listen(1);
                FusionCommand printer = new FusionCommand(port);
                Assert.True(printer.Open());
                Socket connection = listener.Accept();
                Assert.False(printer.Identification(out int mode));
                Assert.Equal(ErrorCode.ERR_PIPELINE_READ_TIMEOUT, printer.LastError);
                Assert.True(printer.Opened);

                // The second Identification runs on another task. The two Receive calls take two
                // packets from it before the connection is disposed, so the hang-up comes while it
                // waits for a reply; that read must end with ERR_PIPELINE_LOST and a closed pipe.
                Task<bool> identification = Task.Run(() => printer.Identification(out int _));
                connection.Receive(new byte[4096]);
                connection.Receive(new byte[4096]);
                connection.Dispose();
                Assert.False(await identification);
                Assert.Equal(ErrorCode.ERR_PIPELINE_LOST, printer.LastError);
                Assert.False(printer.Opened);
            }
        }
    }
}
