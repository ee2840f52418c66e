#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

#endregion

namespace PrintEngine.PipelineTransfer
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// The printer's USB pipe, reached through a Unix domain socket of type
    /// SOCK_SEQPACKET whose path is the port: each transfer is one message.
    /// <para>FileName: Pipeline.cs</para>
    /// </summary>
    //-----------------------------------------------------------------------------
    public class Pipeline
    {
        #region Constants
        /// <summary>
        /// Size of the receive buffer and of each chunk of a stream write. A SOCK_SEQPACKET message
        /// longer than the receive buffer is cut to fit, and its remaining bytes are lost.
        /// </summary>
        private const int MAX_MESSAGE = 4096;
        #endregion

        #region Data
        private Socket m_Socket;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates the pipeline on port, or, when port is empty, on the first
        /// entry of the temp folder whose name contains vidPid
        /// </summary>
        /// <param name="port">path of the printer's socket</param>
        /// <param name="vidPid">Vid/Pid of the printer</param>
        public Pipeline(String port, String vidPid)
        {
            Port = port;
            if (String.IsNullOrEmpty(port))
            {
                // Takes the first matching entry in enumeration order, which is not defined. If
                // there are several matches, any one may be picked. No match gives an empty Port,
                // and Open then fails with ERR_PIPELINE_OPEN_FAILED. vidPid must not be null here,
                // because Contains throws on null.
                Port = Directory.EnumerateFileSystemEntries(Path.GetTempPath())
                                .FirstOrDefault(e => Path.GetFileName(e).Contains(vidPid, StringComparison.OrdinalIgnoreCase))
                       ?? String.Empty;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Path of the printer's socket
        /// </summary>
        public String Port { get; private set; }

        /// <summary>
        /// Whether the pipe is open
        /// </summary>
        public bool Opened { get; private set; }

        /// <summary>
        /// Last error recorded
        /// </summary>
        public ErrorCode LastError { get; set; }

        /// <summary>
        /// Native error code of the last socket error
        /// </summary>
        public int LastWin32ErrorCode { get; set; }

        /// <summary>
        /// Read timeout in milliseconds
        /// </summary>
        public int ReadTimeout { get; set; }

        /// <summary>
        /// Write timeout in milliseconds
        /// </summary>
        public int WriteTimeout { get; set; }
        #endregion

        #region Opening and closing
        /// <summary>
        /// Connects to the printer
        /// </summary>
        /// <returns>Returns true if the pipe is open, otherwise false</returns>
        public bool Open()
        {
            // Disposes any earlier socket before a new one replaces it, and resets Opened.
            Close();
            try
            {
                m_Socket = new Socket(AddressFamily.Unix, SocketType.Seqpacket, ProtocolType.Unspecified);
                m_Socket.Connect(new UnixDomainSocketEndPoint(Port));
                Opened = true;
            }
            catch (Exception e) when (e is SocketException || e is ArgumentException)
            {
                RecordError(ErrorCode.ERR_PIPELINE_OPEN_FAILED, e);
                // Disposes the socket when Connect fails, so Opened stays false and the method
                // returns false.
                Close();
            }

            return Opened;
        }

        /// <summary>
        /// Releases the socket; safe when nothing is open
        /// </summary>
        /// <returns>Returns true</returns>
        public bool Close()
        {
            if (m_Socket != null)
            {
                m_Socket.Dispose();
                m_Socket = null;
            }

            Opened = false;
            return true;
        }
        #endregion

        #region Writing
        /// <summary>
        /// Writes the ASCII bytes of data
        /// </summary>
        /// <param name="data">text to write</param>
        /// <returns>Returns true if written, otherwise false</returns>
        public bool Write(String data)
        {
            // Characters outside ASCII are sent as '?'.
            return Write(Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// Writes data as one message
        /// </summary>
        /// <param name="data">bytes to write</param>
        /// <returns>Returns true if written, otherwise false</returns>
        public bool Write(byte[] data)
        {
            // data must not be null, because reading its Length would throw.
            return Send(data, data.Length);
        }

        /// <summary>
        /// Writes the whole stream in messages of at most 4096 bytes
        /// </summary>
        /// <param name="data">stream to write</param>
        /// <returns>Returns true if written, otherwise false</returns>
        public bool Write(Stream data)
        {
            byte[] buffer = new byte[MAX_MESSAGE];
            int count;
            // Stream.Read may return fewer bytes than asked for, so a message may hold less than
            // 4096 bytes. A 10000-byte file usually goes out as 4096, 4096 and 1808. The loop
            // stops at the first failed send, and messages already sent stay sent.
            while ((count = data.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (!Send(buffer, count))
                {
                    return false;
                }
            }

            return true;
        }
        #endregion

        #region Reading
        /// <summary>
        /// Reads messages until numBytes bytes have arrived
        /// </summary>
        /// <param name="numBytes">number of bytes to read</param>
        /// <returns>one Packet a message</returns>
        public Packet[] Read(Int32 numBytes)
        {
            // With null conditions, only the byte count ends the read.
            return Read(numBytes, null);
        }

        /// <summary>
        /// Reads messages until one matches conditions
        /// </summary>
        /// <param name="conditions">regular expression that ends the read</param>
        /// <returns>one Packet a message</returns>
        public Packet[] Read(String conditions)
        {
            // Int32.MaxValue means that only a matching message or a failure ends the read.
            return Read(Int32.MaxValue, conditions);
        }

        /// <summary>
        /// Reads messages until numBytes bytes have arrived or one matches conditions
        /// </summary>
        /// <param name="numBytes">number of bytes to read</param>
        /// <param name="conditions">regular expression that ends the read, or null</param>
        /// <returns>one Packet a message; a failed Packet ends it on a timeout or a lost pipe</returns>
        public Packet[] Read(Int32 numBytes, String conditions)
        {
            List<Packet> packets = new List<Packet>();
            byte[] buffer = new byte[MAX_MESSAGE];
            int total = 0;
            // A numBytes of zero or less, such as -1, returns an empty array without reading. The
            // total can pass numBytes: asking for 4 and getting a 6-byte message gives 6 and
            // stops.
            while (total < numBytes)
            {
                Packet packet = Receive(buffer);
                packets.Add(packet);
                // The failed Packet is kept as the last element, so the caller can see why reading
                // stopped. Its bytes are not counted.
                if (!packet.Success)
                {
                    break;
                }

                total += packet.AmountRead;
                // Each message is matched on its own. A match split across two messages is not
                // found.
                if ((conditions != null) && Regex.IsMatch(Encoding.ASCII.GetString(packet.Buffer), conditions))
                {
                    break;
                }
            }

            return packets.ToArray();
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Sends count bytes of data as one message
        /// </summary>
        private bool Send(byte[] data, int count)
        {
            // Sending on a closed pipe records ERR_PIPELINE_WRITE_FAILED with native code 0.
            if (!Opened)
            {
                RecordError(ErrorCode.ERR_PIPELINE_WRITE_FAILED, null);
                return false;
            }

            try
            {
                // Applied before every send so that a changed WriteTimeout takes effect. A value
                // of 0 means no timeout.
                m_Socket.SendTimeout = WriteTimeout;
                m_Socket.Send(data, 0, count, SocketFlags.None);
                return true;
            }
            catch (SocketException e)
            {
                RecordError(ErrorCode.ERR_PIPELINE_WRITE_FAILED, e);
                // A timeout leaves the socket open, so the caller may retry. Any other socket
                // error closes it.
                if (e.SocketErrorCode != SocketError.TimedOut)
                {
                    Close();
                }

                return false;
            }
        }

        /// <summary>
        /// Receives one message into buffer
        /// </summary>
        private Packet Receive(byte[] buffer)
        {
            if (!Opened)
            {
                // Reading a closed pipe is reported as a lost printer.
                RecordError(ErrorCode.ERR_PIPELINE_LOST, null);
                return new Packet(buffer, 0, false);
            }

            try
            {
                m_Socket.ReceiveTimeout = ReadTimeout;
                int count = m_Socket.Receive(buffer);
                if (count > 0)
                {
                    return new Packet(buffer, count, true);
                }

                // Receive returning 0 means the printer hung up, so the socket is closed.
                RecordError(ErrorCode.ERR_PIPELINE_LOST, null);
                Close();
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                // A timeout leaves the socket open; the next Read may still get the answer.
                RecordError(ErrorCode.ERR_PIPELINE_READ_TIMEOUT, e);
            }
            catch (SocketException e)
            {
                RecordError(ErrorCode.ERR_PIPELINE_LOST, e);
                Close();
            }

            return new Packet(buffer, 0, false);
        }

        /// <summary>
        /// Records error with the native error code of e, or 0 when e is no SocketException
        /// </summary>
        private void RecordError(ErrorCode error, Exception e)
        {
            LastError = error;
            LastWin32ErrorCode = (e is SocketException se) ? se.NativeErrorCode : 0;
        }
        #endregion
    }
}
