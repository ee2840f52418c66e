/*
 * Drives a printer over a Pipeline by turning each public method into one command exchange. The
 * method copies that command's CommandDetails from the shared FusionData.FusionList into
 * m_CurrentDetails, writes the command text and any binary arguments, then reads and checks the
 * reply. Simple commands go through GetPipelineData, which applies the entry's timeouts, chooses a
 * read mode and calls ValidData. Transfers write command, length and file stream themselves and
 * read once at the end. ValidData judges replies by m_CurrentDetails.Cmd, so each method assigns
 * it before any I/O, and failures surface as false plus LastError on the Pipeline.
 */
using System;
using PrintEngine.PipelineTransfer;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;

namespace PrintEngine.PipelineTransfer.BMP71
{
    /// <summary>
    /// Each instance owns one Pipeline, but the command table it reads is static and shared by
    /// every instance.
    /// </summary>
    public class FusionCommand : IPipelineCommand
    {


        /// <summary>
        /// Hands Pipeline an empty port string with FUSION_VID_PID and then takes Port from the
        /// Pipeline, so Port holds the Pipeline's value, not the argument; InitData rebuilds the
        /// static table, replacing the one other instances use.
        /// </summary>
        public FusionCommand()
        {
            m_Pipeline = new Pipeline(string.Empty, FUSION_VID_PID);
            Port = m_Pipeline.Port;
            m_CurrentDetails = new CommandDetails();
            FusionData.InitData();

        }

        /// <summary>
        /// Same as the parameterless constructor with an explicit port; Port is still read back
        /// from the Pipeline afterwards.
        /// </summary>
        public FusionCommand(string port)
        {
            m_Pipeline = new Pipeline(port, FUSION_VID_PID);
            Port = m_Pipeline.Port;
            m_CurrentDetails = new CommandDetails();
            FusionData.InitData();
        }

        /// <summary>
        /// Kept on the Pipeline, so errors from Pipeline calls and from ValidData share one slot
        /// and each failure overwrites the last.
        /// </summary>
        public ErrorCode LastError
        {
            get
            {
                return m_Pipeline.LastError;
            }
            private set
            {
                m_Pipeline.LastError = value;
            }
        }

        public int LastWin32ErrorCode
        {
            get
            {
                return m_Pipeline.LastWin32ErrorCode;
            }
            private set
            {
                m_Pipeline.LastWin32ErrorCode = value;
            }
        }

        /// <summary>
        /// Names the last command method called, even if it failed; before any command it is the
        /// default value from the constructor's empty CommandDetails.
        /// </summary>
        public COMMAND CurrentCmd
        {
            get
            {
                return m_CurrentDetails.Cmd;
            }
        }

        public string Port
        {
            get;
            private set;
        }

        public bool Opened
        {
            get { return m_Pipeline.Opened; }
        }

        /// <summary>
        /// Returns true at once when already open; when opening fails, Close is still called so the
        /// pipeline ends up closed before false is returned.
        /// </summary>
        public bool Open()
        {
            bool success = false;
            if ( m_Pipeline.Opened )
            {
                success = true;
            }
            else
            {
                success = m_Pipeline.Open();
                if ( false == success )
                {
                    m_Pipeline.Close();
                }
            }
            return success;
        }

        /// <summary>
        /// Returns true when nothing was open, so a second call does no harm.
        /// </summary>
        public bool Close()
        {
            bool success = true;
            if ( m_Pipeline.Opened )
            {
                success = m_Pipeline.Close();
            }
            return success;
        }

        public bool QueryVersion( out string[] versionList )
        {
            Packet[] pList = null;
            versionList = null;

            m_CurrentDetails = FusionData.FusionList[COMMAND.QUERY_VERSION];
            // QUERY_VERSION has byte count -1, so the reply is read by its conditions alone and
            // must end in one VALID_DATA byte.
            bool success = GetPipelineData( m_CurrentDetails.StringCmd, out pList );
            if ( success )
            {
                string temp;

                ArrayList tList = new ArrayList();
                // Example: packets "1.0", ",", "2.3" and a one-byte packet of value VALID_DATA
                // give {"1.0", "2.3"}; separators and the status byte are dropped.
                foreach ( Packet packet in pList )
                {
                    temp = System.Text.Encoding.ASCII.GetString( packet.Buffer );
                    if ( temp != "," && temp != System.Convert.ToChar( VALID_DATA ).ToString() )
                    {
                        tList.Add( temp );
                    }
                }
                versionList = (string[])tList.ToArray( typeof( string ) );
            }
            return success;
        }

        public bool RunCheckDisk()
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.RUN_CHECKDISK];
            // The reply only signals success; its packets are discarded.
            return GetPipelineData( m_CurrentDetails.StringCmd, out pList );
        }

        /// <summary>
        /// Sends command text, then the file length, then the file bytes as separate writes, and
        /// only then reads one reply; the Opened check in GetPipelineData is bypassed here.
        /// </summary>
        public bool UpgradeCoProcessor( string hostPath )
        {
            Packet[] pList = null;
            bool success = false;
            m_CurrentDetails = FusionData.FusionList[COMMAND.UPGRADE_COPROCESSOR];
            using ( FileStream fs = new FileStream( hostPath, FileMode.Open, FileAccess.Read ) )
            {
                // Both timeouts are set here because this path does not go through
                // GetPipelineData.
                m_Pipeline.ReadTimeout = m_CurrentDetails.ReadTimeout;
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;
                if ( false == m_Pipeline.Write( m_CurrentDetails.StringCmd ) )
                {
                    // Returning from inside the using block still closes the file.
                    return false;
                }

                if ( false == m_Pipeline.Write( BinaryConverter.ConvertUIntToBinaryLeastSig( (uint)fs.Length ) ) )
                {
                    return false;
                }

                if ( false == m_Pipeline.Write( fs ) )
                {
                    return false;
                }

                // Reads with both the table's byte count and conditions, then ValidData requires
                // one byte equal to VALID_DATA.
                pList = m_Pipeline.Read( m_CurrentDetails.NumBytesToRead, m_CurrentDetails.Conditions );
                success = ValidData( pList );
            }
            return success;
        }

        /// <summary>
        /// Same sequence as UpgradeCoProcessor with the target address written between the command
        /// text and the file length.
        /// </summary>
        public bool UpgradePrinter( uint address, string hostPath )
        {
            Trace.TraceInformation( "Start of UpgradePrinter" );

            Packet[] pList = null;
            bool success = false;
            m_CurrentDetails = FusionData.FusionList[COMMAND.UPGRADE_PRINTER];

            using ( FileStream fs = new FileStream( hostPath, FileMode.Open, FileAccess.Read ) )
            {
                m_Pipeline.ReadTimeout = m_CurrentDetails.ReadTimeout;
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;

                Trace.TraceInformation( "About to write command string" );
                if ( false == m_Pipeline.Write( m_CurrentDetails.StringCmd ) )
                {
                    return false;
                }

                Trace.TraceInformation( "About to write binary least sig of address" );
                if ( false == m_Pipeline.Write( BinaryConverter.ConvertUIntToBinaryLeastSig( address ) ) )
                {
                    return false;
                }

                Trace.TraceInformation( "About to write least sig of file stream length" );
                if ( false == m_Pipeline.Write( BinaryConverter.ConvertUIntToBinaryLeastSig( (uint)fs.Length ) ) )
                {
                    return false;
                }

                Trace.TraceInformation( "About to write file stream" );
                if ( false == m_Pipeline.Write( fs ) )
                {
                    return false;
                }

                Trace.TraceInformation( "Finished writing file stream. About to read pList to validate." );
                pList = m_Pipeline.Read( m_CurrentDetails.NumBytesToRead, m_CurrentDetails.Conditions );
                success = ValidData( pList );
            }

            return success;
        }

        public bool FormatDevice()
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.FORMAT_DEVICE];
            return GetPipelineData( m_CurrentDetails.StringCmd, out pList );

        }

        public bool FormatDeviceLow()
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.FORMAT_LOW];
            return GetPipelineData( m_CurrentDetails.StringCmd, out pList );
        }

        /// <summary>
        /// Writes the command and the address only; no reply is read, so true means both writes
        /// completed, and only WriteTimeout is refreshed.
        /// </summary>
        public bool Jump( uint address )
        {
            m_CurrentDetails = FusionData.FusionList[COMMAND.JUMP];
            m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;
            if ( false == m_Pipeline.Write( m_CurrentDetails.StringCmd ) )
            {
                return false;
            }

            if ( false == m_Pipeline.Write( BinaryConverter.ConvertUIntToBinaryLeastSig( address ) ) )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two spaces follow the command text, then length and file; no reply is read, so success
        /// means all three writes finished.
        /// </summary>
        public bool EscapeHatch( string hostPath )
        {
            bool success = false;
            m_CurrentDetails = FusionData.FusionList[COMMAND.ESCAPE_HATCH];
            using ( FileStream fs = new FileStream( hostPath, FileMode.Open, FileAccess.Read ) )
            {
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;
                if ( false == m_Pipeline.Write( m_CurrentDetails.StringCmd + "  " ) )
                {
                    return false;
                }

                if ( false == m_Pipeline.Write( BinaryConverter.ConvertUIntToBinaryLeastSig( (uint)fs.Length ) ) )
                {
                    return false;
                }

                if ( false == m_Pipeline.Write( fs ) )
                {
                    return false;
                }
                success = true;

            }
            return success;
        }

        public bool NorFlash()
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.NOR_FLASH];
            return GetPipelineData( m_CurrentDetails.StringCmd, out pList );
        }

        /// <summary>
        /// Sends a literal three-byte sequence instead of the table's StringCmd; the SYSTEM_MODE
        /// entry still supplies timeouts and conditions, and ValidData wants one VALID_DATA byte.
        /// </summary>
        public bool SetSystemMode()
        {
            Trace.TraceInformation( "Start of SetSystemMode" );

            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.SYSTEM_MODE];
            return GetPipelineData( System.Text.Encoding.ASCII.GetString( new byte[]{ 27, 27, 1 } ), out pList );
        }


        /// <summary>
        /// Differs from SetSystemMode only in the last byte sent and in the table entry chosen.
        /// </summary>
        public bool SetPrinterMode()
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.PRINTER_MODE];
            return GetPipelineData( System.Text.Encoding.ASCII.GetString( new byte[] { 27, 27, 0 } ), out pList );
        }

        /// <summary>
        /// Also writes literal bytes rather than StringCmd; the READY entry sets the one-byte read
        /// and the check.
        /// </summary>
        public bool Ready()
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.READY];
            return GetPipelineData( new byte[] { 27, 68 }, out pList );
        }

        /// <summary>
        /// mode comes from the first byte of the first packet, while ValidData judged the last
        /// packet, accepting VALID_DATA or VALID_MODE; with a single reply packet mode is therefore
        /// 1 or 2.
        /// </summary>
        public bool Identification( out int mode )
        {
            Packet[] pList = null;
            bool success = false;
            m_CurrentDetails = FusionData.FusionList[COMMAND.IDENTIFICATION];
            // Left at 0 when the exchange fails.
            mode = 0;
            success = GetPipelineData( m_CurrentDetails.StringCmd, out pList );
            if ( success )
            {
                mode = Convert.ToInt32( pList[0].Buffer[0] );
            }
            return success;
        }

        /// <summary>
        /// VIEW_UNLOCK falls to ValidData's default branch, so any successful 4-byte read is
        /// accepted; BitConverter builds lockVal from the first four bytes in machine byte order.
        /// </summary>
        public bool ViewUnlock( out uint lockVal )
        {
            Packet[] pList = null;
            bool success = false;
            m_CurrentDetails = FusionData.FusionList[COMMAND.VIEW_UNLOCK];
            lockVal = 0;
            success = GetPipelineData( m_CurrentDetails.StringCmd, out pList );
            if ( success )
            {
                lockVal = BitConverter.ToUInt32( pList[0].Buffer, 0 );
            }
            return success;
        }

        /// <summary>
        /// The command text is written on its own first; GetPipelineData then sends the code, reads
        /// and checks, so a failed first write returns false before the code is sent.
        /// </summary>
        public bool SendUnlock( ushort code )
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.SEND_UNLOCK];
            if ( false == m_Pipeline.Write( m_CurrentDetails.StringCmd ) )
            {
                return false;
            }
            return GetPipelineData( BinaryConverter.ConvertUShortToBinaryLeastSig( code ), out pList );
        }

        /// <summary>
        /// Two-stage read: the first reply carries the file size, then exactly that many bytes are
        /// read as the body.
        /// </summary>
        public bool ReadFile( string path, out byte[] file )
        {
            Packet[] pList = null;
            bool success = false;
            file = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.READ_FILE];
            // The path is closed by a character of code 0; the table asks for 4 bytes with the
            // NULL condition.
            success = GetPipelineData( m_CurrentDetails.StringCmd + " " + path + Convert.ToChar( 0 ), out pList );
            if ( !success )
            {
                return false;
            }
            //bytes to read is encoded in first packet/response
            try
            {
                // m_CurrentDetails is a struct copied out of the dictionary, so this overwrite
                // changes only the copy, not FusionList; a buffer shorter than four bytes makes
                // ToInt32 throw, which the catch reports as invalid data.
                m_CurrentDetails.NumBytesToRead = BitConverter.ToInt32( pList[0].Buffer, 0 );
            }
            catch
            {
                LastError = ErrorCode.ERR_PIPELINE_INVALID_DATA;
                LastWin32ErrorCode = 0;
                return false;
            }

            // No condition this time; READ_FILE hits ValidData's default branch, so only an empty
            // list or a failed last packet rejects the body.
            pList = m_Pipeline.Read( m_CurrentDetails.NumBytesToRead);
            success = ValidData( pList );
            if ( success )
            {
                // Buffers are joined in packet order; e.g. packets of 3 and 2 bytes give a 5-byte
                // file.
                ArrayList temp = new ArrayList();
                foreach ( Packet packet in pList )
                {
                    temp.AddRange( packet.Buffer );
                }
                file = (byte[])temp.ToArray( typeof( byte ) );
            }
            return success;
        }

        /// <summary>
        /// Every packet except the last becomes one ASCII entry; VIEW_DIRECTORY hits ValidData's
        /// default branch, so the last packet is dropped without its content being checked.
        /// </summary>
        public bool ViewDirectory( string path, out string[] paths )
        {
            bool success = false;
            Packet[] pList = null;
            paths = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.VIEW_DIRECTORY];
            success = GetPipelineData( m_CurrentDetails.StringCmd + " " + path + Convert.ToChar( 0 ), out pList );
            if ( success )
            {
                // Example: 4 packets give 3 paths; a single packet gives an empty array.
                int length = pList.Length - 1;
                paths = new string[length];
                for ( int i = 0; i < length; i++ )
                {
                    paths[i] = System.Text.Encoding.ASCII.GetString( pList[i].Buffer );
                }
            }
            return success;
        }

        /// <summary>
        /// Removal and directory commands share this shape: command, space, path and a code-0
        /// character, one reply checked for a VALID_DATA byte.
        /// </summary>
        public bool RemoveFile( string path )
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.REMOVE_FILE];
            return GetPipelineData( m_CurrentDetails.StringCmd + " " + path + Convert.ToChar( 0 ), out pList );
        }

        /// <summary>
        /// m_CurrentDetails is assigned only after the host file opens, so a missing file throws
        /// before CurrentCmd changes.
        /// </summary>
        public bool AddFile( string path, string hostPath )
        {
            bool success = false;
            Packet[] pList = null;

            using ( FileStream fs = new FileStream( hostPath, FileMode.Open, FileAccess.Read ) )
            {
                m_CurrentDetails = FusionData.FusionList[COMMAND.ADD_FILE];
                m_Pipeline.ReadTimeout = m_CurrentDetails.ReadTimeout;
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;

                // Unlike UpgradeCoProcessor, the device path travels in the command text,
                // terminated by a code-0 character.
                if ( false == m_Pipeline.Write( m_CurrentDetails.StringCmd + " " + path + Convert.ToChar( 0 ) ) )
                {
                    return false;
                }

                if ( false == m_Pipeline.Write( BinaryConverter.ConvertUIntToBinaryLeastSig( (uint)fs.Length ) ) )
                {
                    return false;
                }

                if ( false == m_Pipeline.Write( fs ) )
                {
                    return false;
                }

                pList = m_Pipeline.Read( m_CurrentDetails.NumBytesToRead, m_CurrentDetails.Conditions );
                success = ValidData( pList );
            }
            return success;
        }

        public bool RemoveDirectory( string path )
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.REMOVE_DIRECTORY];
            return GetPipelineData( m_CurrentDetails.StringCmd + " " + path + Convert.ToChar( 0 ), out pList );
        }

        public bool CreateDirectory( string path )
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.CREATE_DIRECTORY];
            return GetPipelineData( m_CurrentDetails.StringCmd + " " + path + Convert.ToChar( 0 ), out pList );
        }

        /// <summary>
        /// Writes the command text first, then the time value through GetPipelineData, which does
        /// the read and the VALID_DATA check.
        /// </summary>
        public bool SystemTime()
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.SYSTEM_TIME];
            if ( false == m_Pipeline.Write( m_CurrentDetails.StringCmd ) )
            {
                return false;
            }

            DateTime startTime = new DateTime( 2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Local );
            TimeSpan timeSpan = DateTime.Now - startTime;
            // Whole seconds since startTime plus ONE_DAY; e.g. 100.7 seconds after startTime
            // truncates to 100 and sends 86500.
            return GetPipelineData( BinaryConverter.ConvertUIntToBinaryLeastSig( (uint)timeSpan.TotalSeconds + ONE_DAY ), out pList );
        }

        /// <summary>
        /// The text comes from the first packet while the status check uses the last, so a failed
        /// exchange leaves time empty.
        /// </summary>
        public bool GetPrinterTime( out string time )
        {
            Packet[] pList = null;
            bool success = false;
            time = string.Empty;
            m_CurrentDetails = FusionData.FusionList[COMMAND.GET_TIME];
            success = GetPipelineData( m_CurrentDetails.StringCmd, out pList );
            if ( success )
            {
                time = System.Text.Encoding.ASCII.GetString( pList[0].Buffer );
            }
            return success;
        }

        /// <summary>
        /// The command text goes out alone, then the digit as one raw byte; SET_KEYBOARD takes
        /// ValidData's default branch.
        /// </summary>
        public bool SetKeyboard( byte digit )
        {
            Packet[] pList = null;
            byte[] data = new byte[] { digit };
            m_CurrentDetails = FusionData.FusionList[COMMAND.SET_KEYBOARD];
            if ( false == m_Pipeline.Write( m_CurrentDetails.StringCmd ) )
            {
                return false;
            }
            return GetPipelineData( data, out pList );
        }

        public bool GetKeyboard( out int keyboardIndex )
        {
            Packet[] pList = null;
            m_CurrentDetails = FusionData.FusionList[COMMAND.GET_KEYBOARD];
            // Stays -1 when the exchange fails, so callers can tell no index was read.
            keyboardIndex = -1;
            bool success = GetPipelineData( m_CurrentDetails.StringCmd, out pList );
            if ( success )
            {
                keyboardIndex = Convert.ToInt32( pList[0].Buffer[0] );
            }
            return success;
        }

        /// <summary>
        /// Always throws; this device offers no such listing.
        /// </summary>
        public bool ViewSubDirectories( string path, out List<string> paths )
        {
            throw new NotImplementedException( "ViewSubDirectories command is not implemented by this printer" );
        }

        public bool ViewFiles( string path, out List<string> paths )
        {
            throw new NotImplementedException( "ViewFiles is not implemented by this printer" );
        }

        private void m_Pipeline_LostPipelineConn()
        {
        }

        /// <summary>
        /// Decides success from m_CurrentDetails.Cmd, so the caller must have set it for the
        /// command whose reply this is.
        /// </summary>
        private bool ValidData( Packet[] pList )
        {
            bool valid = false;
            // An empty list or a failed last packet returns false without touching LastError,
            // leaving whatever the Pipeline recorded.
            if ( pList.Length == 0 || ( !pList[pList.Length - 1].Success ) )
            {
                return valid;
            }
            Packet lastPacket = pList[pList.Length - 1];

            switch ( m_CurrentDetails.Cmd )
            {
                case COMMAND.SYSTEM_MODE:
                case COMMAND.PRINTER_MODE:
                case COMMAND.QUERY_VERSION:
                case COMMAND.RUN_CHECKDISK:
                case COMMAND.UPGRADE_COPROCESSOR:
                case COMMAND.UPGRADE_PRINTER:
                case COMMAND.FORMAT_DEVICE:
                case COMMAND.SEND_UNLOCK:
                case COMMAND.REMOVE_FILE:
                case COMMAND.ADD_FILE:
                case COMMAND.REMOVE_DIRECTORY:
                case COMMAND.CREATE_DIRECTORY:
                case COMMAND.FORMAT_LOW:
                case COMMAND.ESCAPE_HATCH:
                case COMMAND.READY:
                case COMMAND.NOR_FLASH:
                case COMMAND.SYSTEM_TIME:
                case COMMAND.GET_TIME:
                    // These commands end with a single status byte; e.g. AmountRead 1 with
                    // Buffer[0] = 1 passes, while 0 or a two-byte read fails.
                    if ( VALID_DATA_AMOUNT == lastPacket.AmountRead && VALID_DATA == lastPacket.Buffer[0] )
                    {
                        valid = true;
                    }
                    break;
                case COMMAND.IDENTIFICATION:
                    if ( VALID_DATA_AMOUNT == lastPacket.AmountRead && ( VALID_DATA == lastPacket.Buffer[0] || VALID_MODE == lastPacket.Buffer[0] ) )
                    {
                        valid = true;
                    }
                    break;
                // Unlisted commands, such as READ_FILE, VIEW_DIRECTORY, VIEW_UNLOCK and the
                // keyboard commands, pass once the read itself succeeded.
                default:
                    valid = true;
                    break;
            }

            if ( false == valid )
            {
                LastError = ErrorCode.ERR_PIPELINE_INVALID_DATA;
                // Cleared because this failure comes from reply content, not from an
                // operating-system call.
                LastWin32ErrorCode = 0;
            }
            return valid;
        }

        private bool GetPipelineData( string writeData, out Packet[] packets )
        {
            // ASCII encoding turns any non-ASCII path character into '?'.
            return GetPipelineData( System.Text.Encoding.ASCII.GetBytes( writeData ), out packets );
        }

        private bool GetPipelineData( byte[] writeData, out Packet[] packets )
        {
            bool success = false;
            packets = null;
            // A closed pipeline returns false without setting LastError.
            if ( m_Pipeline.Opened )
            {
                m_Pipeline.WriteTimeout = m_CurrentDetails.WriteTimeout;
                success = m_Pipeline.Write( writeData );
                if ( success )
                {
                    m_Pipeline.ReadTimeout = m_CurrentDetails.ReadTimeout;
                    // Example: READY (1, FAIL_OK) uses count and conditions, GET_KEYBOARD (1,
                    // empty) uses count only, QUERY_VERSION (-1) uses conditions only.
                    if ( -1 == m_CurrentDetails.NumBytesToRead )
                    {
                        packets = m_Pipeline.Read( m_CurrentDetails.Conditions );
                    }
                    else
                    {
                        if ( m_CurrentDetails.Conditions == string.Empty )
                        {
                            packets = m_Pipeline.Read( m_CurrentDetails.NumBytesToRead );
                        }
                        else
                        {
                            packets = m_Pipeline.Read( m_CurrentDetails.NumBytesToRead, m_CurrentDetails.Conditions );
                        }
                    }
                    success = ValidData( packets );
                }
            }
            return success;
        }

        /// <summary>
        /// Device identifier passed to Pipeline by both constructors.
        /// </summary>
        private const string FUSION_VID_PID = @"Vid_0e2e&Pid_0302";
        /// <summary>
        /// Reply rules for ValidData: one byte, equal to VALID_DATA, or VALID_MODE for
        /// identification.
        /// </summary>
        private const int VALID_DATA_AMOUNT = 1;
        private const byte VALID_DATA = 1;
        private const int SIZE_OF_UINT32 = 4;
        private const int VALID_MODE = 2;

        /// <summary>
        /// Added to the time value in SystemTime.
        /// </summary>
        private const uint ONE_DAY = 86400;//seconds
        private Pipeline m_Pipeline;
        /// <summary>
        /// Working copy of the current command's table entry; GetPipelineData reads its timeouts
        /// and read rules, ValidData its Cmd.
        /// </summary>
        private CommandDetails m_CurrentDetails;

    }
}
