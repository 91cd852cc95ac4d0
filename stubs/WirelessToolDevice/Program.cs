// Stand-in for a wireless tool device: a console program that serves one tool on a pseudo-terminal.
using System;
using System.Globalization;
using System.Threading;

namespace WirelessToolDevice
{
    /// <summary>
    /// Arguments: deviceId [hallEffectSensorLevel [x y z w]], defaults 1 and 0 0 0 1. Prints the
    /// port's path first, then each TOOL_STATE received; runs until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1 && args.Length != 2 && args.Length != 6)
            {
                Console.Error.WriteLine("usage: WirelessToolDevice deviceId [hallEffectSensorLevel [x y z w]]");
                Environment.Exit(2);
            }
            float Arg(int i, float fallback) => args.Length > i ? float.Parse(args[i], CultureInfo.InvariantCulture) : fallback;

            using var device = new Device(ushort.Parse(args[0]), (byte) Arg(1, 1), Arg(2, 0), Arg(3, 0), Arg(4, 0), Arg(5, 1));
            using var cancel = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                cancel.Cancel();
            };
            Console.WriteLine(device.path);
            device.Run(cancel.Token);
        }
    }
}
