// Stand-in devices for the platform code: the KFORCE plate pair and the MotionVR platform on
// pseudo-terminals, and the SCN6 actuator server on TCP. One subcommand a device.
using System;

static class Program
{
    static void Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "plates": Plates.Run(args); break;
            case "motionvr": MotionVR.Run(); break;
            case "scn6" when args.Length == 3: Scn6.Run(int.Parse(args[1]), args[2]); break;
            default:
                Console.Error.WriteLine("usage: Devices plates [FL,FR,RL,RR FL,FR,RL,RR] | motionvr | scn6 PORT LOGFILE");
                Environment.Exit(2);
                break;
        }
    }
}
