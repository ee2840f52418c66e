/*
 * Checks the two arguments, picks a BMP51Command or FusionCommand as the IPipelineCommand and
 * opens it. It then runs a fixed sequence of calls on the open printer: version and time queries,
 * creating /labels, copying the host file there, listing the directory, reading the file back, and
 * closing. Each result is printed. Exit code 2 means bad arguments, 1 a failed open, and 0
 * otherwise, even when later calls fail.
 */
#region Using Directives

using System;
using System.IO;
using System.Linq;
using PrintEngine.PipelineTransfer;
using PrintEngine.PipelineTransfer.BMP51;
using PrintEngine.PipelineTransfer.BMP71;

#endregion

namespace Example
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Drives a printer through IPipelineCommand: Example BMP51|BMP71 &lt;host file&gt;
    /// <para>FileName: Program.cs</para>
    /// </summary>
    //-----------------------------------------------------------------------------
    public static class Program
    {
        /// <summary>
        /// Opens the printer found by its Vid/Pid, copies the host file to /labels and reads it back
        /// </summary>
        public static int Main(String[] args)
        {
            // The comparison is case-sensitive, so "bmp51" is rejected.
            if ((args.Length != 2) || ((args[0] != "BMP51") && (args[0] != "BMP71")))
            {
                Console.Error.WriteLine("usage: Example BMP51|BMP71 <host file>");
                return 2;
            }

            // Past the check, any argument other than BMP51 is BMP71, which maps to FusionCommand.
            IPipelineCommand printer = (args[0] == "BMP51") ? new BMP51Command() : new FusionCommand();
            if (!printer.Open())
            {
                Console.WriteLine("Open {0}: failed, {1} ({2})", printer.Port, printer.LastError, printer.LastWin32ErrorCode);
                return 1;
            }
            Console.WriteLine("Open {0}: True", printer.Port);

            String[] versionList;
            // String.Join throws on a null array, so a null versionList is replaced by an empty
            // one.
            Console.WriteLine("QueryVersion: {0} {1}", printer.QueryVersion(out versionList), String.Join(" ", versionList ?? new String[0]));

            String time;
            Console.WriteLine("SystemTime: {0}", printer.SystemTime());
            Console.WriteLine("GetPrinterTime: {0} {1}", printer.GetPrinterTime(out time), time);

            // Host directories are dropped, e.g. "C:\data\a.lbl" becomes "/labels/a.lbl".
            String path = "/labels/" + Path.GetFileName(args[1]);
            Console.WriteLine("CreateDirectory /labels: {0}", printer.CreateDirectory("/labels"));
            Console.WriteLine("AddFile {0}: {1}", path, printer.AddFile(path, args[1]));

            String[] paths;
            Console.WriteLine("ViewDirectory /labels: {0} {1}", printer.ViewDirectory("/labels", out paths), String.Join(" ", paths ?? new String[0]));

            byte[] file;
            bool bRead = printer.ReadFile(path, out file);
            // If the read fails, bRead short-circuits so SequenceEqual never runs on a null file.
            Console.WriteLine("ReadFile {0}: {1}, {2} bytes, equal to the host file: {3}",
                              path, bRead, (file ?? new byte[0]).Length, bRead && file.SequenceEqual(File.ReadAllBytes(args[1])));

            Console.WriteLine("Close: {0}", printer.Close());
            return 0;
        }
    }
}
