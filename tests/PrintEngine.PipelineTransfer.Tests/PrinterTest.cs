#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using PrintEngine.PipelineTransfer.BMP51;
using PrintEngine.PipelineTransfer.BMP71;
using Printer;
using Xunit;

#endregion

// the command objects share static command tables that each constructor fills anew
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintEngine.PipelineTransfer.Tests
{
    /// <summary>
    /// Starts a stand-in BMP51 and BMP71 on sockets of their own and opens a command object on each
    /// </summary>
    public abstract class PrinterTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, sockets,
        /// flash folders and freshly opened printers.
        /// </summary>
        protected readonly String m_Folder = Directory.CreateTempSubdirectory().FullName;
        protected readonly BMP51Command m_BMP51;
        protected readonly FusionCommand m_BMP71;
        private readonly Dictionary<IPipelineCommand, (StandInPrinter StandIn, StringWriter Log, String Flash)> m_Printers = new();

        protected PrinterTest()
        {
            m_BMP51 = Connect("BMP51", port => new BMP51Command(port, "Vid_0e2e&Pid_000B"));
            m_BMP71 = Connect("BMP71", port => new FusionCommand(port));
        }

        /// <summary>
        /// Both printers' command objects
        /// </summary>
        protected IPipelineCommand[] Both => new IPipelineCommand[] { m_BMP51, m_BMP71 };

        /// <summary>
        /// What the stand-in of printer has logged so far
        /// </summary>
        protected String Log(IPipelineCommand printer) => m_Printers[printer].Log.ToString();

        /// <summary>
        /// The host path of a printer path on printer
        /// </summary>
        protected String Flash(IPipelineCommand printer, String path) => Path.Combine(m_Printers[printer].Flash, path);

        /// <summary>
        /// Hangs up the stand-in of printer
        /// </summary>
        protected void HangUp(IPipelineCommand printer) => m_Printers[printer].StandIn.Dispose();

        /// <summary>
        /// Writes a host file of size random bytes
        /// </summary>
        protected String HostFile(int size)
        {
            // Random bytes keep a transfer from passing by matching leftover content. The path is
            // the same on every call, so each call overwrites the last file.
            byte[] data = new byte[size];
            Random.Shared.NextBytes(data);
            String path = Path.Combine(m_Folder, "host.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        public void Dispose()
        {
            // Close runs even when a test has already closed the command or hung up its
            // StandInPrinter; the recursive delete then removes the sockets and flash folders.
            foreach (var (command, printer) in m_Printers)
            {
                command.Close();
                printer.StandIn.Dispose();
            }
            Directory.Delete(m_Folder, true);
        }

        private T Connect<T>(String model, Func<String, T> create) where T : IPipelineCommand
        {
            String port = Path.Combine(m_Folder, model + ".sock");
            String flash = Directory.CreateDirectory(Path.Combine(m_Folder, model)).FullName;
            StringWriter log = new StringWriter();
            StandInPrinter standIn = new StandInPrinter(model, port, flash, log);
            // The StandInPrinter must listen before the command opens, or Open fails as it does in
            // OpenWithNoPrinterFails.
            standIn.Start();
            T command = create(port);
            Assert.True(command.Open());
            m_Printers[command] = (standIn, log, flash);
            return command;
        }
    }
}
