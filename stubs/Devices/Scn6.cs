// Stand-in for the SCN6 actuator server (SCN6_server.exe PORT LOGFILE), which the MotionVR+ code
// starts and reaches on 127.0.0.1. Each order is ASCII text ending in '.'; each is answered with
// "OK." then "DONE.". The last position (MOVE_SCN6, MOVE_BLOCKING_SCN6; HOMING_MOVE_SCN6 goes
// to 0) and speed (SET_SPEED_SCN6) are kept and logged to the log file and standard output.
// CLOSE_SERVER ends the server.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

static class Scn6
{
    static string s_logFile;

    public static void Run(int port, string logFile)
    {
        s_logFile = logFile;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException e)
        {
            // Another server already listens on this port.
            Log("SCN6 server can't listen on 127.0.0.1:" + port + ": " + e.Message);
            Environment.Exit(1);
        }
        Log("SCN6 server (pid " + Environment.ProcessId + ") listening on 127.0.0.1:" + port);
        string position = "0", speed = "", accel = "", comPort = "";
        while (true)
        {
            using Socket client = listener.AcceptSocket();
            client.NoDelay = true;
            Log("client connected");
            StringBuilder pending = new StringBuilder();
            byte[] buffer = new byte[256];
            int n;
            while ((n = client.Receive(buffer)) > 0)
            {
                pending.Append(Encoding.ASCII.GetString(buffer, 0, n));
                string text = pending.ToString();
                int end;
                while ((end = text.IndexOf('.')) >= 0)
                {
                    string order = text.Substring(0, end).Trim();
                    text = text.Substring(end + 1);
                    string[] words = order.Split(' ', 2);
                    string argument = words.Length > 1 ? words[1] : "";
                    switch (words[0])
                    {
                        case "INIT_SCN6": comPort = argument; break;
                        case "MOVE_SCN6":
                        case "MOVE_BLOCKING_SCN6": position = argument; break;
                        case "HOMING_MOVE_SCN6": position = "0"; break;
                        case "SET_SPEED_SCN6": speed = argument; break;
                        case "SET_ACCEL_SCN6": accel = argument; break;
                    }
                    Log("order " + order + " -> OK DONE (port " + comPort + ", position " + position + ", speed " + speed + ", acceleration " + accel + ")");
                    client.Send(Encoding.ASCII.GetBytes("OK."));
                    client.Send(Encoding.ASCII.GetBytes("DONE."));
                    if (words[0] == "CLOSE_SERVER")
                    {
                        Log("SCN6 server closed");
                        return;
                    }
                }
                pending.Clear().Append(text);
            }
            Log("client disconnected");
        }
    }

    static void Log(string line)
    {
        Console.WriteLine(line);
        File.AppendAllText(s_logFile, DateTime.Now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine);
    }
}
