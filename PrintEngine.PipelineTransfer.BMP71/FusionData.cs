/*
 * Holds the per-command settings FusionCommand consults: each CommandDetails pairs a COMMAND with
 * the text to send, a reply condition, a byte count and read and write timeouts. InitData builds a
 * fresh dictionary on every call and replaces the static FusionList for all users; FusionCommand
 * calls it from each constructor and copies entries out by key.
 */
using System;
using System.Collections.Generic;

namespace PrintEngine.PipelineTransfer.BMP71
{

    /// <summary>
    /// A value type, so a copy taken from FusionList can be changed, as ReadFile does with
    /// NumBytesToRead, without altering the table.
    /// </summary>
    public struct CommandDetails
    {
        public COMMAND Cmd;
        public string StringCmd;
        /// <summary>
        /// An empty string makes GetPipelineData read by byte count alone.
        /// </summary>
        public string Conditions;
        /// <summary>
        /// -1 makes GetPipelineData read by Conditions alone; any other value is a byte count.
        /// </summary>
        public int NumBytesToRead;
        public int ReadTimeout;
        public int WriteTimeout;

        public CommandDetails( COMMAND cmd, string strCmd, string strCondition, int bytesToRead, int readTimeout, int writeTimeout )
        {
            Cmd = cmd;
            StringCmd = strCmd;
            Conditions = strCondition;
            NumBytesToRead = bytesToRead;
            ReadTimeout = readTimeout;
            WriteTimeout = writeTimeout;
        }
    }

    public static class FusionData
    {
        public static Dictionary<COMMAND, CommandDetails> FusionList { get; private set; }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each COMMAND appears once; repeat calls are
        /// fine because each starts a new dictionary.
        /// </summary>
        public static void InitData()
        {
            FusionList = new Dictionary<COMMAND, CommandDetails>();

            FusionList.Add( COMMAND.ADD_FILE, new CommandDetails( COMMAND.ADD_FILE, "cp", FAIL_OK, 1, 60000, 60000 ) );
            FusionList.Add( COMMAND.CREATE_DIRECTORY, new CommandDetails( COMMAND.CREATE_DIRECTORY, "md", FAIL_OK, 1, 5000, 5000 ) );
            FusionList.Add( COMMAND.ESCAPE_HATCH, new CommandDetails( COMMAND.ESCAPE_HATCH, "ep", string.Empty, -1, 60000, 15000 ) );
            FusionList.Add( COMMAND.FORMAT_DEVICE, new CommandDetails( COMMAND.FORMAT_DEVICE, "fd", FAIL_OK, 1, 60000, 5000 ) );
            FusionList.Add( COMMAND.FORMAT_LOW, new CommandDetails( COMMAND.FORMAT_LOW, "fl", FAIL_OK, 1, 60000, 5000 ) );
            FusionList.Add( COMMAND.IDENTIFICATION, new CommandDetails( COMMAND.IDENTIFICATION, "id", ID_FAIL_OK, 1, 2000, 5000 ) );
            FusionList.Add( COMMAND.JUMP, new CommandDetails( COMMAND.JUMP, "jA", string.Empty, -1, 60000, 5000 ) );
            FusionList.Add( COMMAND.NO_COMMAND, new CommandDetails( COMMAND.NO_COMMAND, "#", string.Empty, -1, 60000, 5000 ) );
            FusionList.Add( COMMAND.QUERY_VERSION, new CommandDetails( COMMAND.QUERY_VERSION, "qV", FAIL_OK, -1, 5000, 15000 ) );
            // The 4 bytes are the file size; ReadFile then reads the body with a second request.
            FusionList.Add( COMMAND.READ_FILE, new CommandDetails( COMMAND.READ_FILE, "rb", NULL, 4, 18000, 5000 ) );
            // For READY, SYSTEM_MODE and PRINTER_MODE FusionCommand writes literal bytes, so only
            // the conditions, count and timeouts here take effect.
            FusionList.Add( COMMAND.READY, new CommandDetails( COMMAND.READY, "ESCD", FAIL_OK, 1, 5000, 5000 ) );
            FusionList.Add( COMMAND.REMOVE_DIRECTORY, new CommandDetails( COMMAND.REMOVE_DIRECTORY, "rd", FAIL_OK, 1, 5000, 5000 ) );
            FusionList.Add( COMMAND.REMOVE_FILE, new CommandDetails( COMMAND.REMOVE_FILE, "rf", FAIL_OK, 1, 5000, 5000 ) );
            FusionList.Add( COMMAND.RUN_CHECKDISK, new CommandDetails( COMMAND.RUN_CHECKDISK, "ch", FAIL_OK, 1, 60000, 5000 ) );
            FusionList.Add( COMMAND.SEND_UNLOCK, new CommandDetails( COMMAND.SEND_UNLOCK, "aU", FAIL_OK, 1, 5000, 5000 ) );
            FusionList.Add( COMMAND.SYSTEM_MODE, new CommandDetails( COMMAND.SYSTEM_MODE, "ESCESC1", OK, 1, 2000, 5000 ) );
            FusionList.Add( COMMAND.PRINTER_MODE, new CommandDetails( COMMAND.PRINTER_MODE, "ESCESC0", OK, 1, 2000, 5000 ) );
            FusionList.Add( COMMAND.UPGRADE_COPROCESSOR, new CommandDetails( COMMAND.UPGRADE_COPROCESSOR, "uC", FAIL_OK, 1, 10000, 5000 ) );
            FusionList.Add( COMMAND.UPGRADE_PRINTER, new CommandDetails( COMMAND.UPGRADE_PRINTER, "uF", FAIL_OK, 1, 60000, 5000 ) );
            FusionList.Add( COMMAND.VIEW_DIRECTORY, new CommandDetails(COMMAND.VIEW_DIRECTORY, @"ls", FAIL_OK, -1, 5000, 5000));
            FusionList.Add( COMMAND.VIEW_UNLOCK, new CommandDetails( COMMAND.VIEW_UNLOCK, "aV", string.Empty, 4, 5000, 5000 ) );
            FusionList.Add( COMMAND.NOR_FLASH, new CommandDetails( COMMAND.NOR_FLASH, "rN", FAIL_OK, -1, 5000, 5000 ) );
            FusionList.Add( COMMAND.SYSTEM_TIME, new CommandDetails( COMMAND.SYSTEM_TIME, "sT", FAIL_OK, -1, 5000, 5000 ) );
            FusionList.Add( COMMAND.GET_TIME, new CommandDetails( COMMAND.GET_TIME, "gT", FAIL_OK, -1, 5000, 5000 ) );
            FusionList.Add( COMMAND.SET_KEYBOARD, new CommandDetails( COMMAND.SET_KEYBOARD, "uK", FAIL_OK, -1, 5000, 5000 ) );
            FusionList.Add( COMMAND.GET_KEYBOARD, new CommandDetails( COMMAND.GET_KEYBOARD, "gK", string.Empty, 1, 5000, 5000 ) );
        }

        /// <summary>
        /// Static initializers run before InitData first reads them, even though they appear after
        /// it. FAIL_OK is a ^ anchor with an alternation of the characters of codes 0 and 1;
        /// ID_FAIL_OK adds code 2; NULL and OK hold just code 0 and code 1.
        /// </summary>
        private static string FAIL_OK = string.Format( "^({0}|{1})", Convert.ToChar( 0 ), Convert.ToChar( 1 ) );
        private static string ID_FAIL_OK = string.Format( "^({0}|{1}|{2})", Convert.ToChar( 0 ), Convert.ToChar( 1 ), Convert.ToChar( 2 ) );
        private static string NULL = string.Format( "^{0}", Convert.ToChar( 0 ) );
        private static string OK = string.Format( "^{0}", Convert.ToChar( 1 ) ); 
    }
}
