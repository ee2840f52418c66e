// Stand-in for a BMP51 or BMP71 printer on its USB pipe: no machine here has the printer.
// It serves the commands of BMP51Command and FusionCommand on a SOCK_SEQPACKET Unix domain
// socket, and keeps the printer's file system in a folder of the host.

#region Using Directives

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

#endregion

namespace Printer
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Stand-in for a BMP51 or BMP71 printer, serving one connection after another.
    /// <para>FileName: StandInPrinter.cs</para>
    /// </summary>
    //-----------------------------------------------------------------------------
    public class StandInPrinter : IDisposable
    {
        #region Constants
        private const String FIRMWARE_VERSION = "1.0";
        private static readonly byte[] OK = new byte[] { 0x01 };
        private static readonly byte[] FAIL = new byte[] { 0x00 };
        private const int MAX_FILE_MESSAGE = 512;
        #endregion

        #region Data
        private String      m_Model;
        private String      m_SocketPath;
        private String      m_FlashFolder;
        private TextWriter  m_Log;
        private Socket      m_Listener;
        private Socket      m_Connection;
        private byte[]      m_Received = new byte[8192];
        private int         m_Start;
        private int         m_End;
        private DateTime    m_ClockSet = new DateTime(2000, 1, 1);
        private Stopwatch   m_Clock = Stopwatch.StartNew();
        private byte        m_Keyboard;
        private byte        m_Mode = 0x01;
        private UInt32      m_LockValue = (UInt32)Random.Shared.NextInt64(0x100000000);
        #endregion

        #region Constructors
        /// <summary>
        /// Creates the stand-in for model on socketPath, with flashFolder as its file system
        /// </summary>
        /// <param name="model">BMP51 or BMP71</param>
        /// <param name="socketPath">path of the socket to serve</param>
        /// <param name="flashFolder">folder that stands for the printer's file system</param>
        /// <param name="log">where one line for each command handled is written</param>
        public StandInPrinter(String model, String socketPath, String flashFolder, TextWriter log)
        {
            m_Model         = model;
            m_SocketPath    = socketPath;
            m_FlashFolder   = flashFolder;
            m_Log           = TextWriter.Synchronized(log);
        }
        #endregion

        #region Serving
        /// <summary>
        /// Binds the socket, removing a stale one, and serves it on a background thread
        /// </summary>
        public void Start()
        {
            File.Delete(m_SocketPath);
            m_Listener = new Socket(AddressFamily.Unix, SocketType.Seqpacket, ProtocolType.Unspecified);
            m_Listener.Bind(new UnixDomainSocketEndPoint(m_SocketPath));
            m_Listener.Listen(1);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops serving and hangs up
        /// </summary>
        public void Dispose()
        {
            m_Listener?.Dispose();
            m_Connection?.Dispose();
            File.Delete(m_SocketPath);
        }

        /// <summary>
        /// Serves one connection after another until disposed
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                try
                {
                    m_Connection = m_Listener.Accept();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }

                m_Start = m_End = 0;
                try
                {
                    while (true)
                    {
                        Handle();
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is EndOfStreamException)
                {
                    m_Connection.Dispose();
                }
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Reads one command with its arguments and answers it
        /// </summary>
        private void Handle()
        {
            String cmd = Encoding.ASCII.GetString(ReadBytes(2));
            String path;
            byte[] data;
            switch (cmd)
            {
                case "qV":
                    Log("qV");
                    Answer(Encoding.ASCII.GetBytes(m_Model));
                    Answer(Encoding.ASCII.GetBytes(","));
                    Answer(Encoding.ASCII.GetBytes(FIRMWARE_VERSION));
                    Answer(OK);
                    break;

                case "ch":
                case "rN":
                case "\u001bD":
                    Log(cmd.Replace("\u001b", "ESC "));
                    Answer(OK);
                    break;

                case "fd":
                case "fl":
                    Log(cmd);
                    foreach (String entry in Directory.EnumerateDirectories(m_FlashFolder))
                    {
                        Directory.Delete(entry, true);
                    }
                    foreach (String entry in Directory.EnumerateFiles(m_FlashFolder))
                    {
                        File.Delete(entry);
                    }
                    Answer(OK);
                    break;

                case "ls":
                case "vs":
                case "vf":
                    path = ReadPath();
                    Log("{0} {1}", cmd, path);
                    if (!Directory.Exists(FlashPath(path)))
                    {
                        Answer(FAIL);
                        break;
                    }
                    DirectoryInfo folder = new DirectoryInfo(FlashPath(path));
                    FileSystemInfo[] entries = (cmd == "vs") ? folder.GetDirectories()
                                             : (cmd == "vf") ? folder.GetFiles()
                                             : folder.GetFileSystemInfos();
                    foreach (FileSystemInfo entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
                    {
                        Answer(Encoding.ASCII.GetBytes(entry.Name));
                    }
                    Answer(OK);
                    break;

                case "md":
                    path = ReadPath();
                    Try(cmd + " " + path, () => Directory.CreateDirectory(FlashPath(path)));
                    break;

                case "rd":
                    path = ReadPath();
                    Try(cmd + " " + path, () => Directory.Delete(FlashPath(path)));
                    break;

                case "rf":
                    path = ReadPath();
                    Try(cmd + " " + path, () => File.Delete(File.Exists(FlashPath(path)) ? FlashPath(path) : throw new FileNotFoundException(path)));
                    break;

                case "cp":
                    path = ReadPath();
                    data = ReadBytes((int)ReadUInt32());
                    Try(String.Format("cp {0} {1} bytes", path, data.Length), () => File.WriteAllBytes(FlashPath(path), data));
                    break;

                case "rb":
                    path = ReadPath();
                    Log("rb {0}", path);
                    if (!File.Exists(FlashPath(path)))
                    {
                        Answer(FAIL);
                        break;
                    }
                    data = File.ReadAllBytes(FlashPath(path));
                    Answer(BitConverter.GetBytes((UInt32)data.Length));
                    for (int i = 0; i < data.Length; i += MAX_FILE_MESSAGE)
                    {
                        Answer(data.Skip(i).Take(MAX_FILE_MESSAGE).ToArray());
                    }
                    break;

                case "uF":
                    UInt32 address = ReadUInt32();
                    Log("uF {0} bytes at 0x{1:X8}", ReadBytes((int)ReadUInt32()).Length, address);
                    Answer(OK);
                    break;

                case "uC":
                    String processor = (m_Model == "BMP51") ? String.Format(" processor {0}", ReadBytes(1)[0]) : String.Empty;
                    Log("uC {0} bytes{1}", ReadBytes((int)ReadUInt32()).Length, processor);
                    Answer(OK);
                    break;

                case "ep":
                    ReadBytes(2);
                    Log("ep {0} bytes", ReadBytes((int)ReadUInt32()).Length);
                    break;

                case "jA":
                    Log("jA 0x{0:X8}", ReadUInt32());
                    break;

                case "Rs":
                    Log("Rs");
                    break;

                case "sT":
                    m_ClockSet = new DateTime(1999, 12, 31).AddSeconds(ReadUInt32());
                    m_Clock.Restart();
                    Log("sT {0}", ClockText());
                    Answer(OK);
                    break;

                case "gT":
                    Log("gT {0}", ClockText());
                    Answer(Encoding.ASCII.GetBytes(ClockText()));
                    Answer(OK);
                    break;

                case "uK":
                    m_Keyboard = ReadBytes(1)[0];
                    Log("uK {0}", m_Keyboard);
                    Answer(OK);
                    break;

                case "gK":
                    Log("gK {0}", m_Keyboard);
                    Answer(new byte[] { m_Keyboard });
                    break;

                case "aV":
                    Log("aV 0x{0:X8}", m_LockValue);
                    Answer(BitConverter.GetBytes(m_LockValue));
                    break;

                case "aU":
                    Log("aU 0x{0:X4} refused", BitConverter.ToUInt16(ReadBytes(2), 0));
                    Answer(FAIL);
                    break;

                case "id":
                    Log("id {0}", m_Mode);
                    Answer(new byte[] { m_Mode });
                    break;

                case "\u001b\u001b":
                    byte mode = ReadBytes(1)[0];
                    Log("ESC ESC {0}", mode);
                    if (mode > 0x01)
                    {
                        Answer(FAIL);
                        break;
                    }
                    m_Mode = (mode == 0x01) ? (byte)0x02 : (byte)0x01;
                    Answer(OK);
                    break;

                default:
                    Log("unknown command {0}", BitConverter.ToString(Encoding.ASCII.GetBytes(cmd)));
                    Answer(FAIL);
                    break;
            }
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Runs action and answers OK, or FAIL when it throws
        /// </summary>
        private void Try(String line, Action action)
        {
            try
            {
                action();
                Log("{0} OK", line);
                Answer(OK);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log("{0} FAIL", line);
                Answer(FAIL);
            }
        }

        /// <summary>
        /// Maps a printer path such as /labels/a.txt or labels\a.txt into the flash folder
        /// </summary>
        private String FlashPath(String path)
        {
            return Path.Combine(m_FlashFolder, path.Replace('\\', '/').TrimStart('/'));
        }

        /// <summary>
        /// The printer's clock as text
        /// </summary>
        private String ClockText()
        {
            return (m_ClockSet + m_Clock.Elapsed).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes one line about a command handled
        /// </summary>
        private void Log(String format, params object[] args)
        {
            m_Log.WriteLine(format, args);
        }

        /// <summary>
        /// Sends one message to the host
        /// </summary>
        private void Answer(byte[] message)
        {
            m_Connection.Send(message);
        }

        /// <summary>
        /// Reads a space, a path and its closing 0x00
        /// </summary>
        private String ReadPath()
        {
            ReadBytes(1);
            StringBuilder path = new StringBuilder();
            for (byte b = ReadBytes(1)[0]; b != 0x00; b = ReadBytes(1)[0])
            {
                path.Append((char)b);
            }

            return path.ToString();
        }

        /// <summary>
        /// Reads a number sent least significant byte first
        /// </summary>
        private UInt32 ReadUInt32()
        {
            byte[] b = ReadBytes(4);
            return (UInt32)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
        }

        /// <summary>
        /// Reads count bytes of the host's stream, whatever messages they came in
        /// </summary>
        private byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int done = 0; done < count; )
            {
                if (m_Start == m_End)
                {
                    m_Start = 0;
                    m_End = m_Connection.Receive(m_Received);
                    if (m_End == 0)
                    {
                        throw new EndOfStreamException();
                    }
                }

                int n = Math.Min(count - done, m_End - m_Start);
                Array.Copy(m_Received, m_Start, bytes, done, n);
                m_Start += n;
                done += n;
            }

            return bytes;
        }
        #endregion
    }
}
