// Stand-in for a driver board (a device), written from what the studio sends and expects.
// Console start: connects over TCP or a serial device path, then sends each typed line to the studio.
using System;
using System.Threading;

namespace DeviceEmulator
{
    public static class Program
    {
        private const string Usage =
            "usage: DeviceEmulator tcp <host> <port> [--version V]\n" +
            "       DeviceEmulator serial <path> [--version V]\n" +
            "Lines typed on stdin (reqStop, reqPause, reqPlay,0,1500, BOOT, err,..., uR,7,OK) are sent to the studio.";

        public static int Main(string[] args)
        {
            string version = "0.7.0a1";
            int v = Array.IndexOf(args, "--version");
            if (v >= 0)
            {
                if (v + 1 >= args.Length)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                version = args[v + 1];
                string[] rest = new string[args.Length - 2];
                Array.Copy(args, 0, rest, 0, v);
                Array.Copy(args, v + 2, rest, v, args.Length - v - 2);
                args = rest;
            }

            Board board = new Board(version);
            try
            {
                if (args.Length == 3 && args[0] == "tcp" && int.TryParse(args[2], out int port))
                {
                    board.ConnectTcp(args[1], port);
                }
                else if (args.Length == 2 && args[0] == "serial")
                {
                    board.OpenSerial(args[1]);
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("-- could not connect: " + e.Message);
                return 1;
            }

            // Stdin at EOF only ends this pump; the board keeps serving until the link closes.
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    line = line.TrimEnd('\r');
                    if (line.Trim().Length > 0)
                    {
                        board.Send(line);
                    }
                }
            }) { IsBackground = true, Name = "stdin-pump" }.Start();

            Console.CancelKeyPress += (s, e) => board.Close();
            board.WaitClosed();
            return 0;
        }
    }
}
