#region Using Directives

using System;

#endregion

namespace PrintEngine.PipelineTransfer
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// One transfer received from the printer.
    /// <para>FileName: Packet.cs</para>
    /// </summary>
    //-----------------------------------------------------------------------------
    public class Packet
    {
        /// <summary>
        /// Creates a packet holding the first amountRead bytes of buffer
        /// </summary>
        /// <param name="buffer">bytes received</param>
        /// <param name="amountRead">number of bytes received</param>
        /// <param name="success">false when the read ended on a timeout or a lost pipe</param>
        internal Packet(byte[] buffer, Int32 amountRead, bool success)
        {
            Buffer      = new byte[amountRead];
            Array.Copy(buffer, Buffer, amountRead);
            AmountRead  = amountRead;
            Success     = success;
        }

        /// <summary>
        /// Exactly the bytes received
        /// </summary>
        public byte[] Buffer { get; private set; }

        /// <summary>
        /// Number of bytes received
        /// </summary>
        public Int32 AmountRead { get; private set; }

        /// <summary>
        /// False only on the packet that records a timeout or a lost pipe
        /// </summary>
        public bool Success { get; private set; }
    }
}
