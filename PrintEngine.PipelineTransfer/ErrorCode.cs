namespace PrintEngine.PipelineTransfer
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Errors recorded by the Pipeline and by the printer commands.
    /// <para>FileName: ErrorCode.cs</para>
    /// </summary>
    //-----------------------------------------------------------------------------
    public enum ErrorCode
    {
        /// <summary>
        /// No error has been recorded
        /// </summary>
        ERR_PIPELINE_NONE = 0,

        /// <summary>
        /// The printer was not found or its pipe could not be opened
        /// </summary>
        ERR_PIPELINE_OPEN_FAILED,

        /// <summary>
        /// Data could not be written to the pipe
        /// </summary>
        ERR_PIPELINE_WRITE_FAILED,

        /// <summary>
        /// Nothing arrived from the printer within the read timeout
        /// </summary>
        ERR_PIPELINE_READ_TIMEOUT,

        /// <summary>
        /// The printer hung up; the pipe is closed
        /// </summary>
        ERR_PIPELINE_LOST,

        /// <summary>
        /// The printer's answer was not the one expected
        /// </summary>
        ERR_PIPELINE_INVALID_DATA,
    }
}
