// Stand-in for a BMP51 or BMP71 printer on its USB pipe: no machine here has the printer.

#region Using Directives

using System;
using System.IO;
using System.Threading;

#endregion

namespace Printer
{
    /// <summary>
    /// Starts the stand-in printer: BMP51|BMP71 [socket path] [flash folder]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves the printer on its socket until the process is stopped
        /// </summary>
        public static int Main(String[] args)
        {
            if ((args.Length < 1) || ((args[0] != "BMP51") && (args[0] != "BMP71")))
            {
                Console.Error.WriteLine("usage: Printer BMP51|BMP71 [socket path] [flash folder]");
                return 2;
            }

            String vidPid = (args[0] == "BMP51") ? "Vid_0e2e&Pid_000B" : "Vid_0e2e&Pid_0302";
            String socketPath = (args.Length > 1) ? args[1] : Path.Combine(Path.GetTempPath(), vidPid);
            String flashFolder = (args.Length > 2) ? args[2] : Directory.CreateTempSubdirectory().FullName;

            using (StandInPrinter printer = new StandInPrinter(args[0], socketPath, flashFolder, Console.Out))
            {
                printer.Start();
                Console.WriteLine("{0} stand-in on {1}, flash folder {2}", args[0], socketPath, flashFolder);
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
