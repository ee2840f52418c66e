using System.Timers;

#region Using Directives

using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.IO;


#endregion

namespace PrintEngine.PipelineTransfer.BMP51
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Class that implements the IPipelineCommand interface and contains methods
    /// for all commands involving reading, writing, loading, and unloading data.	
    /// <para>FileName: BMP51Command.cs</para>
    /// </summary>
    //-----------------------------------------------------------------------------
    public class BMP51Command : IPipelineCommand
    {
        #region Constants
        /// <summary>
        /// A status reply is exactly this many bytes, holding VALID_DATA.
        /// </summary>
        private const int   VALID_DATA_AMOUNT = 1;
        private const byte  VALID_DATA = 0x01;
        private const int   SIZE_OF_UINT32 = 4;
        private const int   VALID_MODE = 0x02;
        /// <summary>
        /// Seconds in one day, added in SystemTime to the count sent to the printer.
        /// </summary>
        private const uint  ONE_DAY = 86400;
        #endregion 

        #region Data
        private Pipeline               m_Pipeline;
        private CommandDetails		   m_CurrentDetails;
        private string				   m_BMP51_Vid_Pid   = "Vid_0e2e&Pid_000B";
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor that creates the pipeline with default values
        /// for the port and vid_pid
        /// </summary>
        public BMP51Command()
        {
            m_Pipeline          = new Pipeline(String.Empty, m_BMP51_Vid_Pid); 
            // Port is copied once here and does not follow later changes in the pipeline.
            Port                = m_Pipeline.Port;
            m_CurrentDetails    = new CommandDetails();
            // InitData replaces the static table shared by every instance each time an object is
            // constructed.
            BMP51Data.InitData();        
        }

        /// <summary>
        /// Overloaded version that allows the port and vid_pid to be set by the
        /// caller of the BMP51 command object
        /// </summary>
        /// <param name="port"> port that the pipeline will be on</param>
        /// <param name="vidPid"> Vid/Pid of the usb port the pipeline will be on</param>
        public BMP51Command(String port, String vidPid)
        {
            m_BMP51_Vid_Pid     = vidPid;
            m_Pipeline          = new Pipeline(port, vidPid);
            Port                = m_Pipeline.Port;
            m_CurrentDetails    = new CommandDetails();
            // InitData replaces the static table shared by every instance each time an object is
            // constructed.
            BMP51Data.InitData();       
        }
        #endregion

        #region Implementation of IPipelineCommand
        //-----------------------------------------------------

        #region Ports and Threads
        /// <summary>
        /// Returns the last error recorded by the pipeline
        /// </summary>
        public ErrorCode LastError 
        {
            get
            {
                return m_Pipeline.LastError;
            }

            private set
            {
                // The setter writes through to the pipeline, so errors set by this class and by
                // the pipeline are read from the same place.
                m_Pipeline.LastError = value;
            }
        }

        /// <summary>
        /// Returns the last win32 error code recorded by the pipeline
        /// </summary>
        public int LastWin32ErrorCode
        {
            get
            {
                return m_Pipeline.LastWin32ErrorCode;
            }

            private set
            {
                // Writes through to the pipeline. This class sets it to 0 when the failure is a
                // data check rather than an OS call.
                m_Pipeline.LastWin32ErrorCode = value;
            }
        }
        #endregion

        #region Commands, information, opening, and closing
        /// <summary>
        /// Returns the COMMAND that has been recorded by this object
        /// </summary>
        public COMMAND CurrentCmd
        {
            get
            {
                // Before any command runs, m_CurrentDetails is a default struct, so this returns
                // COMMAND value 0, which is QUERY_VERSION.
                return m_CurrentDetails.Cmd;
            }
        }

        /// <summary>
        /// Returns the port that has been recorded by the Pipeline
        /// </summary>
        public String Port
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns whether the pipeline is open or not.
        /// </summary>
        public bool Opened
        {
            get
            {
                return m_Pipeline.Opened;
            }
        }

        /// <summary>
        /// Attempts to open the port
        /// </summary>
        /// <returns>Returns true if the pipeline has successfully made a connection, otherwise false</returns>
        public bool Open()
        {
            bool bOpened = false;
            // An already open pipeline is reported as open without reopening it.
            if (m_Pipeline.Opened == true)
            {
                bOpened = true;
            }
            else
            {
                // try one time
                bOpened = m_Pipeline.Open();

                // once more
                if (!bOpened)
                {
                    // After the second failure the pipeline is closed, so a failed Open leaves no
                    // half-open handle.
                    bOpened = m_Pipeline.Open();

                    // port failed to open. release pipeline resources
                    if (!bOpened)
                    {
                        m_Pipeline.Close();
                    }
                }
            }

            return bOpened;
        }

        /// <summary>
        /// Closes the pipeline connection
        /// </summary>
        /// <returns>Returns true if the disconnection was successful, otherwise false</returns>
        public bool Close()
        {
            // Closing a pipeline that is not open counts as success.
            bool bClosed = true;
            if (m_Pipeline.Opened)
            {
                bClosed = m_Pipeline.Close();
            }

            return bClosed;
        }

        /// <summary>
        /// Retrieves the BMP version from the printer
        /// </summary>
        /// <param name="versionList">string array of the BMP version from the printer</param>
        /// <returns>Return true if the version can be retrieved</returns>
        public bool QueryVersion(out String[] versionList)
        {
            // Reading follows GetPipelineData's rules for QUERY_VERSION: a variable length that
            // stops on FAIL_OK.
            Packet[] packets = null;
            versionList = null;

            // Query Version
            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.QUERY_VERSION];

            bool bSuccessful = GetPipelineData(m_CurrentDetails.StringCmd, out packets);
            if (bSuccessful)
            {
                ArrayList verList = new ArrayList();
                foreach (Packet p in packets)
                {
                    String strPacket = Encoding.ASCII.GetString(p.Buffer);
                    // Packets that are only a "," separator or only the 0x01 status byte are
                    // dropped. Every other packet is kept as one version string, in the order
                    // received.
                    if ((strPacket != ",") && (strPacket != Convert.ToChar(VALID_DATA).ToString()))
                    {
                        verList.Add(strPacket);
                    }
                }

                // convert ArrayList to string array
                versionList = (string[])verList.ToArray(typeof(string));
            }

            return bSuccessful;
        }

        /// <summary>
        /// Runs the check disk command
        /// </summary>
        /// <returns>Returns true if the command succeeds otherwise false</returns>
        public bool RunCheckDisk()
        {
            Packet[] packets;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.RUN_CHECKDISK];

            // Only the one-byte status result is returned. The packets themselves are ignored.
            return GetPipelineData(m_CurrentDetails.StringCmd, out packets);
        }

        /// <summary>
        /// Upgrades the printer with host machine file at the printer address
        /// </summary>
        /// <param name="address">address where the printer host file should start being written to</param>
        /// <param name="hostPath">path to the host machine printer file that will be written to the printer</param>
        /// <returns>return true if the printer file can be written</returns>
        public bool UpgradePrinter(UInt32 address, String hostPath)
        {
            System.Diagnostics.Trace.TraceInformation("Start of UpgradePrinter");

            Packet[] packets = null;
            bool bValid = false;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.UPGRADE_PRINTER];

            using (FileStream fs = new FileStream(hostPath, FileMode.Open, FileAccess.Read))
            {
                // sets initial timeout parameters until the data arrives, then changes to the next condition
                m_Pipeline.ReadTimeout = m_CurrentDetails.ReadTimeout;
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;

                // start of upgrade, make sure everything worked
                System.Diagnostics.Trace.TraceInformation("About to write command string");
                if (!m_Pipeline.Write(m_CurrentDetails.StringCmd))
                {
                    return false;
                }

                // write address
                System.Diagnostics.Trace.TraceInformation("About to write binary least sig of address");
                // Order matters: command, 4-byte address, 4-byte file length, file contents, then
                // the status read. Any failed write returns at once with the stream still disposed
                // by the using block.
                if (!m_Pipeline.Write(BinaryConverter.ConvertUIntToBinaryLeastSig(address)))
                {
                    return false;
                }

                // write datasize
                System.Diagnostics.Trace.TraceInformation("About to write least sig of file stream length");
                if (!m_Pipeline.Write(BinaryConverter.ConvertUIntToBinaryLeastSig((UInt32)fs.Length)))
                {
                    return false;
                }

                // write image process.
                System.Diagnostics.Trace.TraceInformation("About to write file stream");
                if (!m_Pipeline.Write(fs))
                {
                    return false;
                }

                System.Diagnostics.Trace.TraceInformation("Finished writing file stream. About to read pList to validate.");

                // we now need to read
                packets = m_Pipeline.Read(m_CurrentDetails.NumBytesToRead, m_CurrentDetails.Conditions);
                bValid = ValidData(packets);
            }

            return bValid;
        }

        /// <summary>
        /// Formats the printer device
        /// </summary>
        /// <returns>Returns true if the device is successfully formatted</returns>
        public bool FormatDevice()
        {
            Packet[] packets;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.FORMAT_DEVICE];

            // Only the one-byte status result is returned, with up to a 60 s read timeout from the
            // table.
            return GetPipelineData(m_CurrentDetails.StringCmd, out packets);
        }

        /// <summary>
        /// Formats the device in the low level mode
        /// </summary>
        /// <returns>Returns true if the device format is successful, otherwise false</returns>
        public bool FormatDeviceLow()
        {
            Packet[] packets;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.FORMAT_LOW];

            // Only the one-byte status result is returned, with up to a 60 s read timeout from the
            // table.
            return GetPipelineData(m_CurrentDetails.StringCmd, out packets);
        }

        /// <summary>
        /// Jumps to the given address on the printer
        /// </summary>
        /// <param name="address">address to jump to</param>
        /// <returns>Returns true if the jump command and address are written, otherwise false</returns>
        public bool Jump(UInt32 address)
        {
            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.JUMP];

            m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;

            // write jump command
            if (!m_Pipeline.Write(m_CurrentDetails.StringCmd))
            {
                return false;
            }

            // write address
            if (!m_Pipeline.Write(BinaryConverter.ConvertUIntToBinaryLeastSig(address)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends an escape hatch file from the host machine to the printer
        /// </summary>
        /// <param name="hostPath">path of the escape hatch file on the host machine</param>
        /// <returns>Returns true if the file is written, otherwise false</returns>
        public bool EscapeHatch(String hostPath)
        {
            bool bSuccessful = false;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.ESCAPE_HATCH];

            using (FileStream fs = new FileStream(hostPath, FileMode.Open, FileAccess.Read))
            {
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;

                // write escape hatch command
                if (!m_Pipeline.Write(m_CurrentDetails.StringCmd + "  "))
                {
                    return false;
                }

                // write datasize
                if (!m_Pipeline.Write(BinaryConverter.ConvertUIntToBinaryLeastSig((UInt32)fs.Length)))
                {
                    return false;
                }

                // write image process.
                if (!m_Pipeline.Write(fs))
                {
                    return false;
                }

                bSuccessful = true;
            }

            return bSuccessful;
        }

        /// <summary>
        /// Runs the NOR flash command
        /// </summary>
        /// <returns>Returns true if the command succeeds, otherwise false</returns>
        public bool NorFlash()
        {
            Packet[] packets;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.NOR_FLASH];

            // The read has a variable length and stops on FAIL_OK. Only the status result is
            // returned.
            return GetPipelineData(m_CurrentDetails.StringCmd, out packets);
        }

        /// <summary>
        /// Changes the system mode of the printer
        /// </summary>
        /// <returns>Not supported by this printer; always throws NotSupportedException</returns>
        public bool SetSystemMode()
        {
            Trace.TraceInformation("Start of SetSystemMode");

            // Throws NotSupportedException after the trace line, so callers must not treat this
            // like the other bool commands.
            throw new NotSupportedException("This command is not implemented by this printer");
        }

        /// <summary>
        /// Changes the printer mode of the printer
        /// </summary>
        /// <returns>Not supported by this printer; always throws NotSupportedException</returns>
        public bool SetPrinterMode()
        {
            Trace.TraceInformation("Start of SetPrinterMode");

            // Throws NotSupportedException after the trace line, so callers must not treat this
            // like the other bool commands.
            throw new NotSupportedException("This command is not implemented by this printer");
        } 

        /// <summary>
        /// Checks to see if the printer is ready
        /// </summary>
        /// <returns>Returns true if the printer returns a ready notice</returns>
        public bool Ready ()
        {
            Packet[] packets = null;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.READY];

            // The table's StringCmd for READY is the four letters "ESCD". The two raw bytes ESC
            // and 'D' are sent instead. m_CurrentDetails is still set so that the timeouts, the
            // one-byte read and the status check in ValidData apply.
            byte[] readyCmd = new byte[] { (byte)'\x1b', (byte)'D' };

            return GetPipelineData(readyCmd, out packets);
        }

        /// <summary>
        /// Not supported on the BMP51 printer... throws NotSupportedException
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool Identification(out int mode)
        {
            Trace.TraceInformation("Start of Identification");

            // Throws NotSupportedException, and mode is never assigned.
            throw new NotSupportedException("This command is not implemented by this printer");
        }

        /// <summary>
        /// Retrieves the lock code for the printer
        /// </summary>
        /// <param name="lockVal">lock code</param>
        /// <returns>Returns true if the lock code retrieval is successful, otherwise false</returns>
        public bool ViewUnlock(out UInt32 lockVal)
        {
            Packet[] packets = null;
            bool bSucceeded = false;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.VIEW_UNLOCK];

            // The lock value stays 0 when the command fails.
            lockVal = 0;
            bSucceeded = GetPipelineData(m_CurrentDetails.StringCmd, out packets);
            if (bSucceeded)
            {
                // The lock value is the first four bytes of the first packet in host byte order.
                // VIEW_UNLOCK reads a fixed 4 bytes with no conditions.
                lockVal = BitConverter.ToUInt32(packets[0].Buffer, 0);
            }

            return bSucceeded;
        }

        /// <summary>
        /// Sends an unlock code to the printer to unlock it
        /// </summary>
        /// <param name="code">an unlock code</param>
        /// <returns>Returns true if the unlock code is successfully sent, otherwise false</returns>
        public bool SendUnlock(UInt16 code)
        {
            Packet[] packets;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.SEND_UNLOCK];

            // This write happens before GetPipelineData sets WriteTimeout, so it runs under
            // whatever timeout the pipeline last had. Only the two-byte code goes through the
            // Opened check and the status read.
            if (!m_Pipeline.Write(m_CurrentDetails.StringCmd))
            {
                return false;
            }

            // The code follows the command as two bytes from ConvertUShortToBinaryLeastSig, and
            // the one-byte status reply is validated afterwards.
            return GetPipelineData(BinaryConverter.ConvertUShortToBinaryLeastSig(code), out packets);
        }
        #endregion

        #region File read, write, and view
        /// <summary>
        /// Retrieves a file from the printer and returns it as a byte array
        /// </summary>
        /// <param name="path">the path of the file to be retrieved from the printer</param>
        /// <param name="file">byte array of the file contents from the printer</param>
        /// <returns>Returns true if the file is successfully read, otherwise false</returns>
        public bool ReadFile(String path, out byte[] file)
        {
            Packet[] packets = null;
            bool bSuccess = false;
            // The file stays null on any failure.
            file = null;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.READ_FILE];
            // Path commands send the command, a space, the path and a NUL terminator.
            bSuccess = GetPipelineData(m_CurrentDetails.StringCmd + " " + path + (char)0x00, out packets);
            if (!bSuccess)
            {
                return false;
            }
            try
            {
                // The printer first answers with the file length, read from the first four bytes
                // of the first packet in host byte order. m_CurrentDetails is a copy of the table
                // entry because CommandDetails is a struct, so overwriting NumBytesToRead here
                // leaves BMP51List unchanged for later calls.
                m_CurrentDetails.NumBytesToRead = BitConverter.ToInt32(packets[0].Buffer, 0);
            }
            catch
            {
                LastError = ErrorCode.ERR_PIPELINE_INVALID_DATA;
                LastWin32ErrorCode = 0;
                return false;
            }

            // retrieve the file
            Packet[] pList = m_Pipeline.Read(m_CurrentDetails.NumBytesToRead);
            bSuccess = ValidData(pList);

            if (bSuccess)
            {
                ArrayList bList = new ArrayList();
                foreach (Packet p in pList)
                {
                    bList.AddRange(p.Buffer);
                }

                // The packets are joined in order into one array, so the file length is the sum of
                // all packet lengths.
                file = (byte[])bList.ToArray(typeof(byte));
            }

            return bSuccess;
        }

        /// <summary>
        /// Retrieves a list of all files in the path from the printer
        /// </summary>
        /// <param name="path">path to be retrieved by the printer</param>
        /// <param name="paths">a string list of paths to files</param>
        /// <returns>Returns true if paths are successfully retrieved, otherwise false</returns>
        public bool ViewDirectory(String path, out String[] paths)
        {
            int nPath = 0;
            int index;
            bool bSuccess = false;
            Packet[] packets = null;
            paths = null;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.VIEW_DIRECTORY];

            bSuccess = GetPipelineData(m_CurrentDetails.StringCmd + " " + path + (char)0x00, out packets);
            if (bSuccess)
            {
                // ValidData has already required a last packet holding the one-byte 0x01 status,
                // so the array is never empty here. Every packet except that last one is a path.
                // For example, 3 packets give 2 paths.
                nPath = packets.Length - 1;
                paths = new string[nPath];
                for (index = 0; index < nPath; index++)
                {
                    paths[index] = Encoding.ASCII.GetString(packets[index].Buffer);
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Retrieves a list of all directory paths in path from the printer
        /// </summary>
        /// <param name="path">path to retrieve the directory paths from</param>
        /// <param name="paths">a string array of paths from the printer</param>
        /// <returns>Returns true if a list of directories are successfully retrieved, otherwise false</returns>
        public bool ViewSubDirectories(String path, out List<String> paths)
        {
            Packet[] packets = null;
            // The list is created before the call, so on failure the caller gets an empty list
            // rather than null.
            paths = new List<String>();

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.VIEW_SUBDIRECTORIES];

            bool bSuccessful = GetPipelineData(String.Format("{0} {1}{2}", m_CurrentDetails.StringCmd, path, (char)0x00), out packets);
            if (bSuccessful)
            {
                // The last packet is the status byte checked by ValidData, so it is left out of
                // the list.
                for (int i = 0; i < packets.Length - 1; i++)
                {
                    paths.Add(Encoding.ASCII.GetString(packets[i].Buffer));
                }
            }

            return bSuccessful;
        }

        /// <summary>
        /// retrieves a string list of all file paths in the path
        /// </summary>
        /// <param name="path">path to retrieve the list of file paths from</param>
        /// <param name="paths">string list of file paths</param>
        /// <returns>Returns true of the file paths are successfully received, otherwise false</returns>
        public bool ViewFiles(String path, out List<String> paths)
        {
            Packet[] packets = null;
            // The list is created before the call, so on failure the caller gets an empty list
            // rather than null.
            paths = new List<String>();

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.VIEW_FILES];

            bool bSuccessful = GetPipelineData(String.Format("{0} {1}{2}", m_CurrentDetails.StringCmd, path, (char)0x00), out packets);
            if (bSuccessful)
            {
                // The last packet is the status byte checked by ValidData, so it is left out of
                // the list.
                for (int i = 0; i < packets.Length - 1; i++)
                {
                    paths.Add(Encoding.ASCII.GetString(packets[i].Buffer));
                }
            }

            return bSuccessful;
        }

        /// <summary>
        /// Removes the file at the specified path from the printer
        /// </summary>
        /// <param name="path">path of the file to remove</param>
        /// <returns>Returns true if the file is removed, otherwise false</returns>
        public bool RemoveFile(String path)
        {
            Packet[] packets;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.REMOVE_FILE];

            // write request to the printer.
            return GetPipelineData(m_CurrentDetails.StringCmd + " " + path + (char)0x00, out packets);
        }

        /// <summary>
        /// Copies a file to the path destination on the printer
        /// </summary>
        /// <param name="path">path for file to be saved to</param>
        /// <param name="hostPath">path of file on host machine to be copied</param>
        /// <returns>return true of the file can be written to the host machine, otherwise false</returns>
        public bool AddFile(String path, String hostPath)
        {
            bool bSuccessful = false;
            Packet[] packets = null;

            using (FileStream fs = new FileStream(hostPath, FileMode.Open, FileAccess.Read))
            {
                m_CurrentDetails = BMP51Data.BMP51List[COMMAND.ADD_FILE];

                // sets initial timeout parameters until the data arrives, then changes to the next condition
                m_Pipeline.ReadTimeout  = m_CurrentDetails.ReadTimeout;
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;

                // write request to the printer.
                if (!m_Pipeline.Write(m_CurrentDetails.StringCmd + " " + path + (char)0x00) )
                {
                    return false;
                }

                // write datasize
                if (!m_Pipeline.Write(BinaryConverter.ConvertUIntToBinaryLeastSig((UInt32)fs.Length)))
                {
                    return false;
                }

                // write image process.
                if (!m_Pipeline.Write(fs))
                {
                    return false;
                }

                // we now need to read
                packets = m_Pipeline.Read(m_CurrentDetails.NumBytesToRead, m_CurrentDetails.Conditions);
                bSuccessful = ValidData(packets);

            }

            return (bSuccessful);
        }

        /// <summary>
        /// Removes the directory path from the printer
        /// </summary>
        /// <param name="path">the path of the directory to remove</param>
        /// <returns>Returns true if the directory is successfully removed, otherwise false</returns>
        public bool RemoveDirectory(String path)
        {
            Packet[] packets;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.REMOVE_DIRECTORY];

            // write request to the printer
            return GetPipelineData(m_CurrentDetails.StringCmd + " " + path + (char)0x00, out packets);
        } 

        /// <summary>
        /// Creates a directory with the given path on the printer
        /// </summary>
        /// <param name="path">path name for the directory to create</param>
        /// <returns>Returns true if the directory is successfully created, otherwise false</returns>
        public bool CreateDirectory(String path)
        {
            Packet[] packets;

            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.CREATE_DIRECTORY];

            // write request to the printer
            return GetPipelineData(m_CurrentDetails.StringCmd + " " + path + (char)0x00, out packets);
        }
        #endregion

        #region Time
        /// <summary>
        /// Sets the system time of the printer based off the host machine
        /// </summary>
        /// <returns>Returns true if the BMP51's time is successfully set, otherwise false</returns>
        public bool SystemTime()
        {
            // this unused packet is here to stay consistent with the interface
            Packet[] packets;

            // sets initial timeout parameters until the data arrives, then changes to the next condition
            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.SYSTEM_TIME];

            // write system time command
            if (!(m_Pipeline.Write(m_CurrentDetails.StringCmd)))
            {
                return false;
            }

            // System emits time data as if it were in 2000
            DateTime reference = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Local);

            // Example: at 2000-01-02 00:00:00 local time, span is 86400 s, so 172800 is sent. The
            // cast to UInt32 drops fractions of a second.
            TimeSpan span = DateTime.Now - reference;

            // Printer counts from one day before 2000, so add ONE_DAY to the seconds
            return GetPipelineData(BinaryConverter.ConvertUIntToBinaryLeastSig(((UInt32)span.TotalSeconds + ONE_DAY)), out packets);
        }

        /// <summary>
        /// Retrieves the BMP51's internal time
        /// </summary>
        /// <param name="time">string of the BMP51 printer time</param>
        /// <returns>Returns true if the BMP51 printer time is successfully retrieved, otherwise false</returns>
        public bool GetPrinterTime(out String time)
        {
            Packet[] packets = null;
            bool bSuccessful = false;
            // The time stays empty when the command fails.
            time = string.Empty;

            // sets initial timeout parameters until the data arrives, then changes to the next condition
            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.GET_TIME];

            bSuccessful = GetPipelineData(m_CurrentDetails.StringCmd, out packets);
            if (bSuccessful)
            {
                // Only the first packet becomes the time string. The status byte in the last
                // packet was already checked by ValidData.
                time = Encoding.ASCII.GetString(packets[0].Buffer);
            }

            return bSuccessful;
        }
        #endregion

        #region Keyboard settings
        /// <summary>
        /// Sets the keyboard setting to the digit setting
        /// </summary>
        /// <param name="digit">digit to change the keyboard setting to</param>
        /// <returns>Returns true if the keyboard setting is successfully changed, otherwise false</returns>
        public bool SetKeyboard(byte digit)
        {
            Packet[] packets;
            byte[] buffer = new byte[] { digit };

            // sets initial timeout parameters until the data arrives, then changes to the next condition
            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.SET_KEYBOARD];

            // Same pattern as SendUnlock: the command is written first, then the single keyboard
            // byte is sent and its reply is validated.
            if (!m_Pipeline.Write(m_CurrentDetails.StringCmd))
            {
                return false;
            }

            return GetPipelineData(buffer, out packets);
        }

        /// <summary>
        /// Gets the keyboard setting of the printer
        /// </summary>
        /// <param name="keyboardIndex">keyboard setting being returned</param>
        /// <returns>Returns true if the keyboard setting is successfully retrieved, otherwise false</returns>
        public bool GetKeyboard(out Int32 keyboardIndex)
        {
            Packet[] packets = null;

            // sets initial timeout parameters until the data arrives, then changes to the next condition
            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.GET_KEYBOARD];

            keyboardIndex = -1;
            bool bSuccessful = GetPipelineData(m_CurrentDetails.StringCmd, out packets);
            if (bSuccessful)
            {
                // The reply is a single byte, so the index is 0 to 255. It stays -1 when the
                // command fails.
                keyboardIndex = Convert.ToInt32(packets[0].Buffer[0]);
            }

            return bSuccessful;
        } 
        #endregion

        #region Upgrade and escape hatch
        /// <summary>
        /// Method used for updating the Coprocessor firmware.
        /// </summary>
        /// <param name = "hostPath">path of host file for upgrade</param>
        /// <param name = "processorNumber">co processor number in which to upgrade</param>
        /// <returns>Returns true if the coprocessor upgrade is successful, otherwise false</returns>
        public bool UpgradeCoProcessor(string hostPath, Byte processorNumber)
        {
            Packet[] packets = null;
            bool bValid = false;
            byte[] buffer = new byte[] { processorNumber };
            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.UPGRADE_COPROCESSOR];

            using (FileStream fs = new FileStream(hostPath, FileMode.Open, FileAccess.Read))
            {
                // sets initial timeout parameters until the data arrives, then changes to the next condition
                m_Pipeline.ReadTimeout = m_CurrentDetails.ReadTimeout;
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;

                // write uC command
                if (!m_Pipeline.Write(m_CurrentDetails.StringCmd))
                {
                    return false;
                }

                // write processor number
                if (!m_Pipeline.Write(buffer))
                {
                    return false;
                }

                // write datasize
                if (!m_Pipeline.Write(BinaryConverter.ConvertUIntToBinaryLeastSig((UInt32)fs.Length)))
                {
                    return false;
                }

                // write image process.
                if (!m_Pipeline.Write(fs))
                {
                    return false;
                }

                // we now need to read
                packets = m_Pipeline.Read(m_CurrentDetails.NumBytesToRead, m_CurrentDetails.Conditions);
                bValid = ValidData(packets);
            }

            return bValid;
        }

        /// <summary>
        /// Restarts the printer system after data is transferred 
        /// </summary>
        /// <returns>Returns true if the system restarts</returns>
        public bool ResetSystem()
        {
            m_CurrentDetails = BMP51Data.BMP51List[COMMAND.RESET_SYSTEM];

            // Only the write result is returned. No reply is read, so a true result does not
            // confirm that the printer restarted.
            return m_Pipeline.Write(m_CurrentDetails.StringCmd) ;  
        } 
        #endregion

        //-----------------------------------------------------
        #endregion

        #region Helper methods
        //----------------------------------------------------
        /// <summary>
        /// Validates the data received from the packet
        /// </summary>
        /// <param name="pList">Packet array to be validated</param>
        /// <returns>Returns true if the packet contains valid data, otherwise false</returns>
        private bool ValidData(Packet[] pList)
        {
            bool bDataValid = false;
            // An empty list or a failed last packet returns false before LastError is touched, so
            // the error the pipeline recorded for the read stays visible.
            if (
                (pList.Length == 0) || 
                (pList[pList.Length -1].Success == false)
               )
            {
                return bDataValid;
            }

            Packet p = pList[pList.Length - 1];
            switch (m_CurrentDetails.Cmd)
            {
                case COMMAND.QUERY_VERSION:
                case COMMAND.RUN_CHECKDISK:
                case COMMAND.UPGRADE_COPROCESSOR:
                case COMMAND.UPGRADE_PRINTER:
                case COMMAND.FORMAT_DEVICE:

                // unlock and lock
                case COMMAND.SEND_UNLOCK:

                // dir and files
                case COMMAND.VIEW_DIRECTORY:
                case COMMAND.VIEW_SUBDIRECTORIES:
                case COMMAND.VIEW_FILES:
                case COMMAND.REMOVE_FILE:
                case COMMAND.ADD_FILE:
                case COMMAND.REMOVE_DIRECTORY:
                case COMMAND.CREATE_DIRECTORY:
                case COMMAND.FORMAT_LOW:

                // escape hatch
                case COMMAND.ESCAPE_HATCH:

                case COMMAND.READY:

                // NOR flash
                case COMMAND.NOR_FLASH:

                // time
                case COMMAND.SYSTEM_TIME:

                case COMMAND.GET_TIME:
                    {
                        // Listed commands pass only when the last packet is a single byte equal to
                        // VALID_DATA. For example, a one-byte 0x00 reply (the other FAIL_OK
                        // answer) fails.
                        if (
                                (p.AmountRead == VALID_DATA_AMOUNT) &&
                                (p.Buffer[0] == VALID_DATA)
                           )
                        {
                            bDataValid = true;
                        }
                    }
                    break;

                // Commands not listed above (for example READ_FILE, VIEW_UNLOCK, GET_KEYBOARD)
                // return data rather than a status byte. For these, a successful last packet is
                // enough.
                default:
                    bDataValid = true;
                    break;
            }

            // Only a status mismatch overwrites the pipeline's error, and it clears the Win32 code
            // because no OS call failed.
            if (false == bDataValid)
            {
                LastError = ErrorCode.ERR_PIPELINE_INVALID_DATA;
                LastWin32ErrorCode = 0;
            }

            return bDataValid;
        }

        /// <summary>
        /// Gets the packet for data within the pipeline
        /// </summary>
        /// <param name="writeData">data to write to the pipeline</param>
        /// <param name="packets">packet of data received from the pipeline</param>
        /// <returns>Returns true if data can be written to the pipeline, otherwise false</returns>
        private bool GetPipelineData(String writeData, out Packet[] packets)
        {
            // The command text is sent as ASCII bytes. Characters outside ASCII are replaced by
            // Encoding.ASCII.
            return GetPipelineData(Encoding.ASCII.GetBytes(writeData), out packets);
        }

        /// <summary>
        /// Gets the packet for data within the pipeline
        /// </summary>
        /// <param name="writeData">data to write to the pipeline</param>
        /// <param name="packets">packet of data received from the pipeline</param>
        /// <returns>Returns true if data can be written to the pipeline, otherwise false</returns>
        private bool GetPipelineData(byte[] writeData, out Packet[] packets)
        {
            bool bSuccessful = false;
            packets = null;

            // A closed pipeline returns false with packets left null and LastError unchanged.
            if (m_Pipeline.Opened == false)
            {
                return bSuccessful;
            }

            // sets initial timeout parameters until the data arrives, then changes to the next condition
            m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;
            bSuccessful = m_Pipeline.Write( writeData );
            if (!bSuccessful)
            {
                return bSuccessful;
            }

            m_Pipeline.ReadTimeout = m_CurrentDetails.ReadTimeout;
            
            // checks to see if we are getting a variable byte size or a constant
            if (m_CurrentDetails.NumBytesToRead == -1)
            {
                packets = m_Pipeline.Read(m_CurrentDetails.Conditions);
            }
            else if ( m_CurrentDetails.Conditions == String.Empty )
            {
                packets = m_Pipeline.Read(m_CurrentDetails.NumBytesToRead);
            }
            else 
            {
                packets = m_Pipeline.Read(m_CurrentDetails.NumBytesToRead, 
                                          m_CurrentDetails.Conditions);
            }

            // The result depends on m_CurrentDetails.Cmd, which must already match the command
            // just sent.
            bSuccessful = ValidData(packets);

            return bSuccessful;
        }
        //----------------------------------------------------
        #endregion

        }

    #region CommandData

    // ** When adding new commands please add to BOTH
    // enum COMMAND and BMP51Data.InitData()

    /// <summary>
    /// Contains the commands and information needed to send commands to a BMP51 printer
    /// </summary>
    public struct CommandDetails
    {
        /// <summary>
        /// Type of commands that are stored
        /// </summary>
        public COMMAND Cmd;

        /// <summary>
        /// The command as a string value to send to the printer
        /// </summary>
        public String  StringCmd;

        /// <summary>
        /// Conditions used when reading a response from the BMP51
        /// </summary>
        public String  Conditions;

        /// <summary>
        /// Number of bytes expected to read from a single BMP51 response
        /// </summary>
        public Int32   NumBytesToRead;

        /// <summary>
        /// Timeout in milliseconds to allow for reading of a response
        /// </summary>
        public Int32   ReadTimeout;

        /// <summary>
        /// Timeout in milliseconds to allow for sending a command
        /// </summary>
        public Int32   WriteTimeout;

        /// <summary>
        /// Constructor that sets all the information needed to send a command
        /// successfully to a BMP51
        /// </summary>
        /// <param name="cmd">command type from COMMAND enum</param>
        /// <param name="strCmd">the string version of the command to send to the BMP51</param>
        /// <param name="strCondition">conditions that the command can keep reading for</param>
        /// <param name="bytesToRead">the size of the response from the BMP51</param>
        /// <param name="readTimeout">how long to wait for the response from the BMP51</param>
        /// <param name="writeTimeout">how long to wait for the command to be written to the BMP51</param>
        public CommandDetails(COMMAND cmd, String strCmd, String strCondition,
                                int bytesToRead, int readTimeout, int writeTimeout)
        {
            // A struct, so each copy taken from BMP51List is independent and changes to it do not
            // reach the table.
            Cmd             = cmd;
            StringCmd       = strCmd;
            Conditions      = strCondition;
            NumBytesToRead  = bytesToRead;
            ReadTimeout     = readTimeout;
            WriteTimeout    = writeTimeout;
        }
    }

    /// <summary>
    /// Static data class for the BMP51 printer
    /// Holds command set and important information about each command
    /// set for sending commands to the printer.
    /// </summary>
    public static class BMP51Data
    {
        /// <summary>
        /// Return is FAIL_OK or OK
        /// </summary>
        private static String FAIL_OK = String.Format("^({0}|{1})", 
                                                       Convert.ToChar(0x00), 
                                                       Convert.ToChar(0x01));

        /// <summary>
        /// Return is FAIL_OK or OK or ERROR
        /// ERROR (0x02) is the only different between this and the FAIL_OK
        /// </summary>
        private static String ID_FAIL_OK = String.Format("^({0}|{1}|{2})", 
                                                          Convert.ToChar(0x00), 
                                                          Convert.ToChar(0x01),
                                                          Convert.ToChar(0x02));

        /// <summary>
        /// Return is NULL or OTHER
        /// </summary>
        private static String NULL = String.Format("^{0}", Convert.ToChar(0x00));

        /// <summary>
        /// Return must start with OK or will passing
        /// </summary>
        private static String OK = String.Format("^{0}", Convert.ToChar(0x01));

        /// <summary>
        /// Dictionary of all the commands and data required to send
        /// the commands
        /// </summary>
        public static Dictionary<COMMAND, CommandDetails> BMP51List { get; private set; }

        /// <summary>
        /// Initializes the data for sending commands to BMP51 printers
        /// </summary>
        public static void InitData()
        {
            // Dictionary.Add throws on a duplicate key, so each COMMAND can appear only once.
            // Looking up a command missing from the table throws KeyNotFoundException.
            BMP51List = new Dictionary<COMMAND, CommandDetails>();

            //  PrintEngine Command         BMP51 Command String        BMP51 Return Conditions     #Bytes to Read  Read Timeout (ms)   Write Timeout (ms)

            BMP51List.Add(COMMAND.ADD_FILE, new CommandDetails(COMMAND.ADD_FILE, "cp", FAIL_OK, 1, 60000, 60000));
            BMP51List.Add(COMMAND.CREATE_DIRECTORY, new CommandDetails(COMMAND.CREATE_DIRECTORY, "md", FAIL_OK, 1, 5000, 5000));
            BMP51List.Add(COMMAND.ESCAPE_HATCH, new CommandDetails(COMMAND.ESCAPE_HATCH, "ep", String.Empty, -1, 60000, 15000));
            BMP51List.Add(COMMAND.FORMAT_DEVICE, new CommandDetails(COMMAND.FORMAT_DEVICE, "fd", FAIL_OK, 1, 60000, 5000));
            BMP51List.Add(COMMAND.FORMAT_LOW, new CommandDetails(COMMAND.FORMAT_LOW, "fl", FAIL_OK, 1, 60000, 5000));
            BMP51List.Add(COMMAND.JUMP, new CommandDetails(COMMAND.JUMP, "jA", String.Empty, -1, 60000, 5000));
            BMP51List.Add(COMMAND.NO_COMMAND, new CommandDetails(COMMAND.NO_COMMAND, "#", String.Empty, -1, 60000, 5000));
            BMP51List.Add(COMMAND.QUERY_VERSION, new CommandDetails(COMMAND.QUERY_VERSION, "qV", FAIL_OK, -1, 5000, 15000));
            // READ_FILE reads a fixed 4-byte length header. ReadFile then reads the file body
            // separately.
            BMP51List.Add(COMMAND.READ_FILE, new CommandDetails(COMMAND.READ_FILE, "rb", NULL, 4, 18000, 5000));
            // "ESCD" here is four literal characters. Ready sends the two bytes ESC and 'D'
            // itself.
            BMP51List.Add(COMMAND.READY, new CommandDetails(COMMAND.READY, "ESCD", FAIL_OK, 1, 5000, 5000));
            BMP51List.Add(COMMAND.REMOVE_DIRECTORY, new CommandDetails(COMMAND.REMOVE_DIRECTORY, "rd", FAIL_OK, 1, 5000, 5000));
            BMP51List.Add(COMMAND.REMOVE_FILE, new CommandDetails(COMMAND.REMOVE_FILE, "rf", FAIL_OK, 1, 5000, 5000));
            BMP51List.Add(COMMAND.RUN_CHECKDISK, new CommandDetails(COMMAND.RUN_CHECKDISK, "ch", FAIL_OK, 1, 60000, 5000));
            BMP51List.Add(COMMAND.SEND_UNLOCK, new CommandDetails(COMMAND.SEND_UNLOCK, "aU", FAIL_OK, 1, 5000, 5000));
            BMP51List.Add(COMMAND.UPGRADE_COPROCESSOR, new CommandDetails(COMMAND.UPGRADE_COPROCESSOR, "uC", FAIL_OK, 1, 10000, 5000));
            BMP51List.Add(COMMAND.UPGRADE_PRINTER, new CommandDetails(COMMAND.UPGRADE_PRINTER, "uF", FAIL_OK, 1, 60000, 5000));
            BMP51List.Add(COMMAND.VIEW_DIRECTORY, new CommandDetails(COMMAND.VIEW_DIRECTORY, "ls", FAIL_OK, -1, 5000, 5000));
            BMP51List.Add(COMMAND.VIEW_SUBDIRECTORIES, new CommandDetails(COMMAND.VIEW_SUBDIRECTORIES, "vs", FAIL_OK, -1, 5000, 5000));
            BMP51List.Add(COMMAND.VIEW_FILES, new CommandDetails(COMMAND.VIEW_FILES, "vf", FAIL_OK, -1, 5000, 5000));
            // A fixed 4-byte read with no conditions. ValidData accepts it on packet success
            // alone.
            BMP51List.Add(COMMAND.VIEW_UNLOCK, new CommandDetails(COMMAND.VIEW_UNLOCK, "aV", String.Empty, 4, 5000, 5000));
            BMP51List.Add(COMMAND.NOR_FLASH, new CommandDetails(COMMAND.NOR_FLASH, "rN", FAIL_OK, -1, 5000, 5000));
            BMP51List.Add(COMMAND.SYSTEM_TIME, new CommandDetails(COMMAND.SYSTEM_TIME, "sT", FAIL_OK, -1, 5000, 5000));
            BMP51List.Add(COMMAND.GET_TIME, new CommandDetails(COMMAND.GET_TIME, "gT", FAIL_OK, -1, 5000, 5000));
            BMP51List.Add(COMMAND.SET_KEYBOARD, new CommandDetails(COMMAND.SET_KEYBOARD, "uK", FAIL_OK, -1, 5000, 5000));
            // A fixed 1-byte read with no conditions. The byte is the keyboard index, not a
            // status.
            BMP51List.Add(COMMAND.GET_KEYBOARD, new CommandDetails(COMMAND.GET_KEYBOARD, "gK", String.Empty, 1, 5000, 5000));
            BMP51List.Add(COMMAND.RESET_SYSTEM, new CommandDetails(COMMAND.RESET_SYSTEM, "Rs", string.Empty, -1, 5000, 5000));
        }
    }

    /// <summary>
    /// Enum of the BMP51 printer commands
    /// </summary>
    public enum COMMAND
    {
        /// <summary>
        /// Retrieves the printer's version info
        /// </summary>
        QUERY_VERSION = 0,

        /// <summary>
        /// Runs the printer's disk diagnostics
        /// </summary>
        RUN_CHECKDISK,

        /// <summary>
        /// Upgrades a coprocessor on the printer
        /// </summary>
        UPGRADE_COPROCESSOR,

        /// <summary>
        /// Upgrades the printer engine firmware
        /// </summary>
        UPGRADE_PRINTER,

        /// <summary>
        /// Formats the partition of the printer
        /// </summary>
        FORMAT_DEVICE,

        /// <summary>
        /// Retrieves the current lock value of 
        /// the printer
        /// </summary>
        VIEW_UNLOCK,

        /// <summary>
        /// Sends the lock value to the printer to
        /// unlock it
        /// </summary>
        SEND_UNLOCK,

        /// <summary>
        /// Reads a file from the printer
        /// </summary>
        READ_FILE,

        /// <summary>
        /// Views the files in a printer directory
        /// </summary>
        VIEW_DIRECTORY,

        /// <summary>
        /// Views the sub directories of a printer directory
        /// </summary>
        VIEW_SUBDIRECTORIES,

        /// <summary>
        /// Views the files in the printer
        /// </summary>
        VIEW_FILES,

        /// <summary>
        /// Removes a file from the printer
        /// </summary>
        REMOVE_FILE,

        /// <summary>
        /// Adds a file to the printer in a specific directory
        /// </summary>
        ADD_FILE,

        /// <summary>
        /// Removes a directory from the printer
        /// </summary>
        REMOVE_DIRECTORY,

        /// <summary>
        /// Creates a directory in the printer
        /// </summary>
        CREATE_DIRECTORY,

        /// <summary>
        /// Formats the low level partitions on the printer
        /// </summary>
        FORMAT_LOW,

        /// <summary>
        /// Reads an escape hatch file from a host machine to the printer
        /// </summary>
        ESCAPE_HATCH,

        /// <summary>
        /// Jumps to the printer address specified. Mainly used
        /// for jumping back to the jail base
        /// </summary>
        JUMP,

        /// <summary>
        /// Tells if the printer is stopped
        /// </summary>
        READY,

        /// <summary>
        /// Does/Performs a cold boot
        /// </summary>
        NOR_FLASH,

        /// <summary>
        /// Sets the system time in the printer
        /// </summary>
        SYSTEM_TIME,

        /// <summary>
        /// Gets the time of the BMP51
        /// </summary>
        GET_TIME,

        /// <summary>
        /// Set keyboard language
        /// </summary>
        SET_KEYBOARD,

        /// <summary>
        /// Get keyboard language
        /// </summary>
        GET_KEYBOARD,

        /// <summary>
        /// Reset the Printer
        /// </summary>
        RESET_SYSTEM,

        /// <summary>
        /// Command not supported
        /// </summary>
        NO_COMMAND,
    };

    #endregion
}
