using System;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using System.IO.Pipes;

namespace LCToLVCSharp
{
    public delegate void iViewSysAPIMsgWHandler(string msg);
    public class LabCentralAPI
    {
        public static event iViewSysAPIMsgWHandler lc_iViewSysAPIMsgW;

        public void iViewSysAPIRespW(string pwszResponse)
        {
            if (server.IsConnected)
            {
                // Disposing the writer flushes the pipe, which throws if StopServer closed it, so
                // the try covers the using too.
                try
                {
                    // leaveOpen is true so disposing the writer does not close the pipe, which must
                    // stay open for further requests.
                    using (BinaryWriter writer = new BinaryWriter(server, System.Text.Encoding.Unicode, true))
                    {
                        // The prefix is the character count, matching how ProcessPipe reads
                        // requests, not the byte length written below.
                        writer.Write(pwszResponse.Length);
                        writer.Write(System.Text.Encoding.Unicode.GetBytes(pwszResponse));
                        writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    if (showExceptionMsgs)
                    {
                        MessageBox.Show("iViewSysAPIRespW() write err - " + ex.ToString());
                    }

                }
                try
                {
                    // Wait for LV to consume the pipe data
                    server.WaitForPipeDrain();
                }
                catch (Exception ex)
                {
                    if (showExceptionMsgs)
                    {
                        MessageBox.Show("iViewSysAPIRespW() write err 2 - " + ex.ToString());
                    }
                }
            }
            // Cleared even if the write failed or the pipe is no longer connected, so the read
            // loop never stays blocked on a lost reply.
            waitingForLVResponse = false;
        }
        // Create a pipe and listen for incoming LV connection
        // Only one LV connection currently supported
        public void StartServer() {
            if (!threadActive)
            {
                threadActive = true;
                killThread = false;
                Task.Factory.StartNew(() => {
                    while (!killThread)
                    {
                        try
                        {
                            // Allowing one server instance means a second client cannot connect
                            // while one is being served.
                            using (server = new NamedPipeServerStream("LabViewToLabCentralPipe",
                                      PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                            {
                                if (ConnectPipe(server))
                                {
                                    ProcessPipe();
                                    server.Disconnect();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (showExceptionMsgs)
                            {
                                MessageBox.Show("Pipe Exception - " + ex.ToString());
                            }
                        }
                    }
                    // Cleared only after the loop exits, so StartServer cannot start a second loop
                    // while the first is still running.
                    threadActive = false;
                    return;
                });
            }
        }

        public void StopServer()
        {
            if (threadActive && !killThread)
            {
                killThread = true;
                // Closing the pipe makes the blocking wait or read throw, which returns control to
                // the loop so it sees killThread and exits.
                server?.Close();
            }
        }

        bool ConnectPipe(NamedPipeServerStream pipeServer)
        {
            bool retval = false;
            try
            {
                pipeServer.WaitForConnection();
                retval = true;
            }
            catch (Exception ex)
            {
                if (showExceptionMsgs)
                {
                    MessageBox.Show("Start Server() - " + ex.ToString());
                }
            }
            return retval;
        }

        void ProcessPipe()
        {
            try
            {
                while (true)
                {
                    if (waitingForLVResponse)
                    {
                        // yield while waiting for a response
                        System.Threading.Thread.Sleep(0);
                    }
                    else
                    {
                        // leaveOpen is true for the same reason; the declared encoding is unused
                        // because the payload is decoded as Unicode explicitly.
                        using (BinaryReader reader = new BinaryReader(server, System.Text.Encoding.Default, true))
                        {
                            Int32 charCount = reader.ReadInt32();
                            // A negative count, or one whose doubled byte length would overflow
                            // Int32, is rejected; the exception ends this connection and the outer
                            // loop opens a fresh pipe.
                            if (charCount < 0 || charCount > Int32.MaxValue / 2)
                            {
                                throw new InvalidDataException("Invalid message length " + charCount);
                            }
                            // The length prefix counts UTF-16 characters, not bytes, so the
                            // payload is read as twice that many bytes. If the pipe ends early,
                            // the read throws and the partial message is dropped.
                            string msg = System.Text.Encoding.Unicode.GetString(ReadPipeBytes(reader, charCount * 2));
                            // Set before the handler runs so the loop stops reading until
                            // iViewSysAPIRespW clears it; each request gets exactly one reply
                            // before the next is read.
                            waitingForLVResponse = true;

                            // Call back to LabVIEW - LC_iViewSysAPIMsgW()
                            lc_iViewSysAPIMsgW(msg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No reply will come for a request whose handler threw or was missing, so the next
                // connection must not wait for one.
                waitingForLVResponse = false;
                if (showExceptionMsgs)
                {
                    MessageBox.Show("ReadPipe() e = " + ex.ToString());
                }
            }
        }
        // Reads count bytes, growing the buffer only as data arrives
        private static byte[] ReadPipeBytes(BinaryReader reader, int count)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[4096];
                while (buffer.Length < count)
                {
                    // Reads at most the bytes still missing, so data belonging to the next message
                    // is left in the pipe.
                    int read = reader.Read(chunk, 0, (int)Math.Min(chunk.Length, count - buffer.Length));
                    if (read == 0)
                    {
                        throw new EndOfStreamException("Pipe ended after " + buffer.Length + " of " + count + " bytes");
                    }
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }
        }
        private NamedPipeServerStream server;
        private bool waitingForLVResponse = false;
        private bool killThread = false;
        private bool threadActive = false;
        private bool showExceptionMsgs = false;
    }
}
