// Stand-in for the program at the pipe's other end (the LabVIEW client), which this machine lacks.
// It connects to the library's pipe and exchanges requests and replies in the library's framing:
// an Int32 count of UTF-16 characters followed by the UTF-16 bytes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace LCToLVCSharp
{
    public class LabViewPipeClient : IDisposable
    {
        private readonly NamedPipeClientStream pipe =
            new NamedPipeClientStream(".", "LabViewToLabCentralPipe", PipeDirection.InOut);

        // Throws TimeoutException when no server accepts within timeoutMs
        public LabViewPipeClient(int timeoutMs)
        {
            pipe.Connect(timeoutMs);
        }

        public void WriteCount(int count)
        {
            pipe.Write(BitConverter.GetBytes(count), 0, sizeof(Int32));
            pipe.Flush();
        }

        public string Ask(string request)
        {
            Send(request);
            return ReadReply();
        }

        public void Send(string request)
        {
            WriteCount(request.Length);
            byte[] bytes = Encoding.Unicode.GetBytes(request);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
        }

        // Throws EndOfStreamException when the server ends the connection
        public string ReadReply()
        {
            using (BinaryReader reader = new BinaryReader(pipe, Encoding.Unicode, true))
            {
                int byteCount = reader.ReadInt32() * 2;
                byte[] bytes = reader.ReadBytes(byteCount);
                if (bytes.Length < byteCount)
                {
                    throw new EndOfStreamException("Reply ended after " + bytes.Length + " of " + byteCount + " bytes");
                }
                return Encoding.Unicode.GetString(bytes);
            }
        }

        public void Dispose()
        {
            pipe.Dispose();
        }
    }
}
