using System;
using System.IO.Ports;
using System.Windows.Threading;

namespace Communication
{
    // The part of a program that uses Rtu. Arguments: port name, seconds to run.
    class Program
    {
        static int Main(string[] args)
        {
            SerialInfo info = new SerialInfo { PortName = args[0], Bauds = 115200, DataBit = 8, StopBits = StopBits.One, Parity = Parity.None };
            // The main thread plays the UI thread: Rtu's timer ticks on its dispatcher.
            Rtu rtu = Rtu.GetInstance(info);
            rtu._parsing = (value, frame) => Console.WriteLine("value {0:0.#####}  frame {1}", value, BitConverter.ToString(frame.ToArray()));
            rtu._receiveRateCall = rate => Console.WriteLine("rate {0} frames/s", rate);
            if (!rtu.Connect())
            {
                Console.WriteLine("connection to {0} failed", info.PortName);
                return 1;
            }
            DispatcherTimer stop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Double.Parse(args[1])) };
            stop.Tick += (sender, e) => Dispatcher.CurrentDispatcher.InvokeShutdown();
            stop.Start();
            Dispatcher.Run();
            rtu.Close();
            Console.WriteLine("closed");
            return 0;
        }
    }
}
