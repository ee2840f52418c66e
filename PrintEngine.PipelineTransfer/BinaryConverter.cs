#region Using Directives

using System;

#endregion

namespace PrintEngine.PipelineTransfer
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Converts numbers to the byte order the printers expect.
    /// <para>FileName: BinaryConverter.cs</para>
    /// </summary>
    //-----------------------------------------------------------------------------
    public static class BinaryConverter
    {
        /// <summary>
        /// Converts a UInt32 to 4 bytes, least significant byte first
        /// </summary>
        /// <param name="value">value to convert</param>
        /// <returns>the 4 bytes of value</returns>
        public static byte[] ConvertUIntToBinaryLeastSig(UInt32 value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        /// <summary>
        /// Converts a UInt16 to 2 bytes, least significant byte first
        /// </summary>
        /// <param name="value">value to convert</param>
        /// <returns>the 2 bytes of value</returns>
        public static byte[] ConvertUShortToBinaryLeastSig(UInt16 value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8) };
        }
    }
}
