using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using System.Runtime.InteropServices;

namespace XMPPHelper
{
    /// <summary>
    /// Server side of two one-way byte pipes. The other program reads what we write on PIPE_OUTPUT
    /// and writes our requests on PIPE_INPUT.
    /// </summary>
    class PipeHelper
    {
        /// <summary>
        /// The names must match the peer exactly. Each pipe allows one instance, so a second helper
        /// cannot create them while this one holds them.
        /// </summary>
        public static readonly string PIPE_OUTPUT = "clxpipe_xmpp_to_cl";
        public static readonly string PIPE_INPUT = "clxpipe_cl_to_xmpp";

        NamedPipeServerStream OutputPipe = null;
        NamedPipeServerStream InputPipe = null;

        /// <summary>
        /// Creates the pipe to communicate with the OS as well as waits
        /// for a connection by it (the other peer)
        /// </summary>
        /// <returns></returns>
        public bool CreatePipes()
        {
            bool bResult = false;

            try
            {
                Log.log("CreatePipes() creating input pipe");
                InputPipe = new NamedPipeServerStream(
                    PIPE_INPUT,                                         // Pipe name
                    PipeDirection.In,                                   // Pipe is in
                    1,                                                  // Max connections
                    PipeTransmissionMode.Byte,                          // Transmission type
                    PipeOptions.Asynchronous);                          // Options

                Log.log("CreatePipes() creating output pipe");
                OutputPipe = new NamedPipeServerStream(
                    PIPE_OUTPUT,                                        // Pipe name
                    PipeDirection.Out,                                  // Pipe is out
                    1,                                                  // Max connections
                    PipeTransmissionMode.Byte,                          // Transmission type
                    PipeOptions.Asynchronous);                          // Options
                

                Log.log("CreatePipes() created pipes");

                // Start a thread, each thread will block
                // until a connection is available on the
                // pipe
                Thread InputThread = new Thread(WaitForInputPipe);
                Thread OutputThread = new Thread(WaitForOutputPipe);
                InputThread.Start();
                OutputThread.Start();

                Log.log("CreatePipes() created input/output threads");

                bResult = true;
            }
            catch (Exception ex)
            {
                Log.log("CreatePipes() failed", ex);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Determines if the Input/Output peers
        /// are connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // True only when both directions are connected. Calling this before CreatePipes
                // succeeds throws on the null pipes.
                return InputPipe.IsConnected && OutputPipe.IsConnected;
            }
        }

        /// <summary>
        /// Blocking call to wait for a connection
        /// on both the input/output pipes
        /// </summary>
        public void WaitForConnection()
        {
            // Polls every 100 ms and has no timeout, so it waits forever if the peer never opens
            // both pipes.
            while (IsConnected != true)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        ///  Function intended to be called by a thread
        ///  to wait for a connection to the pipe
        /// </summary>
        protected void WaitForInputPipe()
        {
            if (!InputPipe.IsConnected)
            {
                InputPipe.WaitForConnection();
            }
        }


        /// <summary>
        ///  Function intended to be called by a thread
        ///  to wait for a connection to the pipe
        /// </summary>
        protected void WaitForOutputPipe()
        {
            if (!OutputPipe.IsConnected)
            {
                OutputPipe.WaitForConnection();
            }
        }

       /// <summary>
       /// Reads a packet from the input pipe
       /// </summary>
       /// <returns></returns>
        public string ReadString()
        {
            string sResult = null;
            byte[] SizeBytes = new byte[4];
            byte[] Buffer = null;
            int iSize = 0;

            // Read the request bytes: 4 bytes for total
            // packet size, 4 bytes for actual data size, then the data
            try
            {
                // The first int is the total size, which is the data size plus 4. It is read and
                // then ignored. A header cut short means the peer has closed its end.
                if (!ReadAll(SizeBytes))
                {
                    return null;
                }
                iSize = BitConverter.ToInt32(SizeBytes, 0);

                if (!ReadAll(SizeBytes))
                {
                    return null;
                }
                iSize = BitConverter.ToInt32(SizeBytes, 0);
                // A negative length ends the read. A zero length gives an empty string.
                if (iSize < 0)
                {
                    Log.log("ReadString() invalid data size: " + iSize.ToString());
                    return null;
                }

                // Read the data as it arrives so the buffer only grows
                // with what the peer actually sends
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] Chunk = new byte[4096];
                    int iRemaining = iSize;
                    // Reading stops early if the pipe returns 0, so a truncated packet decodes
                    // only the bytes that arrived.
                    while (iRemaining > 0)
                    {
                        int iRead = InputPipe.Read(Chunk, 0, Math.Min(Chunk.Length, iRemaining));
                        if (iRead <= 0)
                        {
                            break;
                        }
                        ms.Write(Chunk, 0, iRead);
                        iRemaining -= iRead;
                    }
                    Buffer = ms.ToArray();
                }

                // Text is UTF-16LE, 2 bytes per char. Example: "QUIT" is 8 data bytes.
                sResult = Encoding.Unicode.GetString(Buffer, 0, Buffer.Length);
            }
            catch (IOException ex)
            {
                Console.WriteLine("ReadString() exception: " + ex.ToString());
                Log.log("ReadString()", ex);
            }



            return sResult;
        }

        /// <summary>
        /// Fills the buffer from the input pipe; false when the peer closes its end first.
        /// </summary>
        bool ReadAll(byte[] Bytes)
        {
            int iGot = 0;
            int iRead = 0;
            while ((iGot < Bytes.Length) && ((iRead = InputPipe.Read(Bytes, iGot, Bytes.Length - iGot)) > 0))
            {
                iGot += iRead;
            }
            return iGot == Bytes.Length;
        }

        /// <summary>
        /// Writes a given string into the output pipe.
        /// </summary>
        /// <param name="sData"></param>
        /// <returns></returns>
        public bool WriteString(string sData)
        {
            byte[] bBytes = null;
            byte[] bSize = null;
            byte[] bTotalSize = null;
            byte[] bOutput = null;
            bool bResult = false;
            MemoryStream ms = new MemoryStream();

            try
            {
                // Frame: [data+4][data][UTF-16LE bytes]. Example: "ab" gives total 8, size 4, then
                // 4 data bytes.
                bBytes = Encoding.Unicode.GetBytes(sData);
                bSize = BitConverter.GetBytes(bBytes.Length);
                bTotalSize = BitConverter.GetBytes(bBytes.Length + 4);
                ms.Write(bTotalSize, 0, 4);
                ms.Write(bSize, 0, 4);
                ms.Write(bBytes, 0, bBytes.Length);
                bOutput = ms.ToArray();
                
                // Returns without waiting for the write to finish, so true means the write was
                // started, not that it was delivered.
                OutputPipe.BeginWrite(bOutput, 0, bOutput.Length, null, new Object());

                bResult = true;
            }
            catch (IOException ex)
            {
                Console.WriteLine("WriteString() exception: " + ex.ToString());
                Log.log("WriteString()", ex);
            }


            return bResult;
        }

        public void Close()
        {
            // Disconnect comes before Close. After this the pipes are null, so any further call on
            // this instance throws.
            InputPipe.Disconnect();
            OutputPipe.Disconnect();

            InputPipe.Close();
            OutputPipe.Close();

            InputPipe = null;
            OutputPipe = null;
        }
    }
}
