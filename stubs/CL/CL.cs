// Stand-in for CL, the program that BriveNo serves. It owns CL's window (the file
// <temp folder>/<class> that stubs/User32 posts to) and prints each window message posted to it,
// and it is CL's side of BriveNo -PipeMode's pipes: each line typed is sent as one request, with
// '|' typed for LF (START|1|alice|pw|localhost|localhost|5222|home), and each packet read is
// printed the same way. It ends after it has sent QUIT.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

class CL
{
    static void Main(string[] args)
    {
        string windowClass = "BradaVexDlg";
        foreach (string arg in args)
        {
            if (arg.ToLower().StartsWith("-windowclass="))
            {
                windowClass = arg.Substring(arg.IndexOf('=') + 1);
            }
        }
        string window = Path.Combine(Path.GetTempPath(), windowClass);
        File.WriteAllText(window, "");
        new Thread(() => WatchWindow(window)) { IsBackground = true }.Start();

        NamedPipeClientStream requests = new NamedPipeClientStream(".", "clxpipe_cl_to_xmpp", PipeDirection.Out);
        NamedPipeClientStream packets = new NamedPipeClientStream(".", "clxpipe_xmpp_to_cl", PipeDirection.In);
        requests.Connect();
        packets.Connect();
        Console.WriteLine("Connected to BriveNo");
        new Thread(() => ReadPackets(packets)) { IsBackground = true }.Start();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Frame as PipeHelper.ReadString reads it: [data length + 4][data length][UTF-16LE text].
            byte[] data = Encoding.Unicode.GetBytes(line.Replace('|', '\n'));
            requests.Write(BitConverter.GetBytes(data.Length + 4), 0, 4);
            requests.Write(BitConverter.GetBytes(data.Length), 0, 4);
            requests.Write(data, 0, data.Length);
            requests.Flush();
            if (line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }
        File.Delete(window);
    }

    static void WatchWindow(string window)
    {
        try
        {
            for (int seen = 0; ; Thread.Sleep(200))
            {
                string[] messages = File.ReadAllLines(window);
                for (; seen < messages.Length; seen++)
                {
                    Console.WriteLine("WINDOW MESSAGE " + messages[seen]);
                }
            }
        }
        catch (IOException)
        {
            // The window is gone.
        }
    }

    static void ReadPackets(Stream pipe)
    {
        byte[] sizes = new byte[8];
        while (ReadAll(pipe, sizes))
        {
            byte[] data = new byte[BitConverter.ToInt32(sizes, 4)];
            if (!ReadAll(pipe, data))
            {
                break;
            }
            Console.WriteLine(Encoding.Unicode.GetString(data).Replace('\n', '|'));
        }
    }

    static bool ReadAll(Stream pipe, byte[] buffer)
    {
        for (int got = 0, read; got < buffer.Length; got += read)
        {
            if ((read = pipe.Read(buffer, got, buffer.Length - got)) <= 0)
            {
                return false;
            }
        }
        return true;
    }
}
