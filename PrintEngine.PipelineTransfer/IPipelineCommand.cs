#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace PrintEngine.PipelineTransfer
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Commands that a printer takes over its Pipeline.
    /// <para>FileName: IPipelineCommand.cs</para>
    /// </summary>
    //-----------------------------------------------------------------------------
    public interface IPipelineCommand
    {
        /// <summary>
        /// Last error recorded by the pipeline
        /// </summary>
        ErrorCode LastError { get; }

        /// <summary>
        /// Last native error code recorded by the pipeline
        /// </summary>
        int LastWin32ErrorCode { get; }

        /// <summary>
        /// Port of the pipeline
        /// </summary>
        String Port { get; }

        /// <summary>
        /// Whether the pipeline is open
        /// </summary>
        bool Opened { get; }

        /// <summary>
        /// Opens the pipeline
        /// </summary>
        bool Open();

        /// <summary>
        /// Closes the pipeline
        /// </summary>
        bool Close();

        /// <summary>
        /// Retrieves the printer's version
        /// </summary>
        bool QueryVersion(out String[] versionList);

        /// <summary>
        /// Runs the printer's disk check
        /// </summary>
        bool RunCheckDisk();

        /// <summary>
        /// Upgrades the printer firmware with a host file written at address
        /// </summary>
        bool UpgradePrinter(UInt32 address, String hostPath);

        /// <summary>
        /// Formats the printer device
        /// </summary>
        bool FormatDevice();

        /// <summary>
        /// Formats the printer device at low level
        /// </summary>
        bool FormatDeviceLow();

        /// <summary>
        /// Jumps to an address on the printer
        /// </summary>
        bool Jump(UInt32 address);

        /// <summary>
        /// Sends an escape hatch file from the host
        /// </summary>
        bool EscapeHatch(String hostPath);

        /// <summary>
        /// Runs the NOR flash command
        /// </summary>
        bool NorFlash();

        /// <summary>
        /// Puts the printer in system mode
        /// </summary>
        bool SetSystemMode();

        /// <summary>
        /// Puts the printer in printer mode
        /// </summary>
        bool SetPrinterMode();

        /// <summary>
        /// Checks whether the printer is ready
        /// </summary>
        bool Ready();

        /// <summary>
        /// Retrieves the printer's mode
        /// </summary>
        bool Identification(out int mode);

        /// <summary>
        /// Retrieves the printer's lock value
        /// </summary>
        bool ViewUnlock(out UInt32 lockVal);

        /// <summary>
        /// Sends an unlock code
        /// </summary>
        bool SendUnlock(UInt16 code);

        /// <summary>
        /// Reads a file from the printer
        /// </summary>
        bool ReadFile(String path, out byte[] file);

        /// <summary>
        /// Lists the entries of a printer folder
        /// </summary>
        bool ViewDirectory(String path, out String[] paths);

        /// <summary>
        /// Lists the subfolders of a printer folder
        /// </summary>
        bool ViewSubDirectories(String path, out List<String> paths);

        /// <summary>
        /// Lists the files of a printer folder
        /// </summary>
        bool ViewFiles(String path, out List<String> paths);

        /// <summary>
        /// Removes a file from the printer
        /// </summary>
        bool RemoveFile(String path);

        /// <summary>
        /// Copies a host file to a path on the printer
        /// </summary>
        bool AddFile(String path, String hostPath);

        /// <summary>
        /// Removes a folder from the printer
        /// </summary>
        bool RemoveDirectory(String path);

        /// <summary>
        /// Creates a folder on the printer
        /// </summary>
        bool CreateDirectory(String path);

        /// <summary>
        /// Sets the printer's clock from the host
        /// </summary>
        bool SystemTime();

        /// <summary>
        /// Retrieves the printer's clock as text
        /// </summary>
        bool GetPrinterTime(out String time);

        /// <summary>
        /// Sets the keyboard setting
        /// </summary>
        bool SetKeyboard(byte digit);

        /// <summary>
        /// Retrieves the keyboard setting
        /// </summary>
        bool GetKeyboard(out Int32 keyboardIndex);
    }
}
