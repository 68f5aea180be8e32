/*
 * Tests Rtu against a socat pseudo-terminal pair: each test writes bytes to the far end and checks
 * the values, frames, counters and rates that Rtu reports back. Rtu's GetInstance, Connect and
 * Close all run on one shared dispatcher thread through OnUi, and the tests block until each call
 * ends. Callbacks put what they receive in concurrent queues, because they can run on a thread
 * other than the test's. The constructor opens the pair and connects, and Dispose closes and tears
 * it down, so each test starts with the port already open.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Xunit;

namespace Communication
{
    // Rtu driven from a thread that runs a Dispatcher (the UI thread), on a socat pseudo-terminal pair.
    public class RtuTests : IDisposable
    {
        static readonly String port = Path.GetTempPath() + "rtu-test-port";
        static readonly String farPort = port + "-far";
        /// <summary>
        /// One dispatcher thread serves every test; it is a background thread, so it does not keep
        /// the test process alive.
        /// </summary>
        static readonly Dispatcher ui = StartUi();
        static readonly SerialInfo info = new SerialInfo { PortName = port, Bauds = 115200, DataBit = 8, StopBits = StopBits.One };
        /// <summary>
        /// Each frame is six bytes: a leading 0xDA, four data bytes and a trailing 0xEE.
        /// </summary>
        static readonly byte[] one = { 0xDA, 0x00, 0x01, 0x00, 0x00, 0xEE };
        static readonly byte[] minusOne = { 0xDA, 0xFF, 0xFF, 0x00, 0x01, 0xEE };
        static readonly byte[] two = { 0xDA, 0x00, 0x02, 0x00, 0x00, 0xEE };
        readonly Process socat;
        readonly FileStream far;
        Rtu rtu;
        bool connected;
        Thread reader;
        readonly ConcurrentQueue<double> values = new ConcurrentQueue<double>();
        readonly ConcurrentQueue<byte[]> frames = new ConcurrentQueue<byte[]>();

        static Dispatcher StartUi()
        {
            Dispatcher dispatcher = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.WaitOne();
            return dispatcher;
        }

        public RtuTests()
        {
            // Bytes written to farPort come out of port, where Rtu reads them.
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=" + farPort);
            Assert.True(WaitFor(() => File.Exists(port) && File.Exists(farPort)));
            far = new FileStream(farPort, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            OnUi(() => rtu = Rtu.GetInstance(info));
            rtu._parsing = (value, frame) =>
            {
                frames.Enqueue(frame.ToArray());
                values.Enqueue(value);
                // The thread the callback runs on is kept so the first test can check that
                // reconnecting ends it.
                reader = Thread.CurrentThread;
            };
            OnUi(() => connected = rtu.Connect());
        }

        public void Dispose()
        {
            OnUi(rtu.Close);
            // GetInstance hands back the same Rtu in every test, so settings that a test replaced
            // would carry into the next test unless they are restored here.
            rtu._serialInfo = info;
            far.Dispose();
            // Waiting for socat to exit lets the next constructor start a fresh pair.
            Process.Start("kill", "-TERM " + socat.Id).WaitForExit();
            socat.WaitForExit();
        }

        // Mono's Dispatcher.Invoke runs the frame on the calling thread, so BeginInvoke and wait.
        static void OnUi(Action call)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            ui.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                call();
                done.Set();
            }));
            // A call that does not finish on the UI thread within 15 s fails the test.
            Assert.True(done.WaitOne(15000));
        }

        static bool WaitFor(Func<bool> condition)
        {
            // Polls at most 750 times, 20 ms apart (about 15 s). It returns the final check, so
            // callers that ignore the result rely on their later asserts.
            for (int i = 0; i < 750 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        // Paced: each write comes in a read of its own.
        void Send(params byte[] bytes)
        {
            far.Write(bytes, 0, bytes.Length);
            far.Flush();
            // The 150 ms pause keeps separate writes from reaching Rtu as one read.
            Thread.Sleep(150);
        }

        [Fact]
        public void ConnectOpensThePortWithTheSettingsOrReturnsFalseAndGetInstanceKeepsOneRtu()
        {
            Assert.True(connected && rtu._serialPort.IsOpen);
            Assert.Equal(port, rtu._serialPort.PortName);
            // A different port name still gets the existing instance back.
            Assert.Same(rtu, Rtu.GetInstance(new SerialInfo { PortName = farPort }));
            Send(one);
            WaitFor(() => reader != null);
            OnUi(() => connected = rtu.Connect());
            // Connecting while already open succeeds, and the reading thread from before has
            // ended.
            Assert.True(connected && !reader.IsAlive);

            OnUi(rtu.Close);
            // Other data bits or parity are set here only: Mono fails to open a pseudo-terminal again after them.
            rtu._serialInfo = new SerialInfo { PortName = "missing", Bauds = 19200, DataBit = 7, StopBits = StopBits.Two, Parity = Parity.Even };
            OnUi(() => connected = rtu.Connect());
            Assert.False(connected);
            SerialPort serialPort = rtu._serialPort;
            // A failed Connect still leaves the new settings on _serialPort.
            Assert.Equal(new object[] { "missing", 19200, 7, StopBits.Two, Parity.Even },
                new object[] { serialPort.PortName, serialPort.BaudRate, serialPort.DataBits, serialPort.StopBits, serialPort.Parity });
        }

        [Fact]
        public void ReceivingDecodesWholeFramesAsBigEndianValuesWithTheirBytes()
        {
            Send(one);
            // A wrong first byte here, or a wrong last byte in the next frame, must yield no
            // value.
            Send(0x5A, 0x00, 0x01, 0x00, 0x00, 0xEE);
            Send(0xDA, 0x00, 0x01, 0x00, 0x00, 0x00);
            // The last frame is split across two writes, so it has to be put back together from
            // two reads.
            Send(minusOne.Concat(two).Concat(one.Take(3)).ToArray());
            Send(one.Skip(3).ToArray());
            WaitFor(() => rtu._frameReceiveAll >= 4);
            // The data bytes are read as a big-endian signed Int32 and divided by 65535: 00 01 00
            // 00 gives 65536/65535, and FF FF 00 01 gives -65535, which is -1.
            Assert.Equal(new[] { 65536 / 65535.0, -1, 131072 / 65535.0, 65536 / 65535.0 }, values);
            Assert.Equal(4, rtu._frameReceiveAll);
            Assert.Equal(new[] { one, minusOne, two, one }, frames);
        }

        [Fact]
        public void RateReportsOnceASecondTheFramesDecodedSinceTheTickBefore()
        {
            ConcurrentQueue<int> rates = new ConcurrentQueue<int>();
            Stopwatch watch = Stopwatch.StartNew();
            rtu._receiveRateCall = rates.Enqueue;
            for (int i = 0; i < 5; i++)
            {
                Send(one);
            }
            // A trailing 0 shows that a tick after the frames stopped reports none, so counts are
            // per interval and not cumulative.
            WaitFor(() => rates.Sum() >= 5 && rates.Last() == 0);
            Assert.Equal(5, rates.Sum());
            Assert.Equal(0, rates.Last());
            // Elapsed time divided by the number of reports comes to about one second per report.
            Assert.InRange(watch.Elapsed.TotalSeconds / rates.Count, 0.9, 1.5);
        }

        [Fact]
        public void CloseResetsTheCountersAndStopsDecodingUntilConnectOpensThePortAgain()
        {
            Send(one);
            Assert.True(WaitFor(() => rtu._preFrameReceiveAll == 1));
            OnUi(rtu.Close);
            Assert.False(rtu._serialPort.IsOpen);
            Assert.Equal(0, rtu._frameReceiveAll + rtu._preFrameReceiveAll);
            // While the port is closed, this frame must produce no value.
            Send(minusOne);
            Thread.Sleep(500);
            Assert.Equal(new[] { 65536 / 65535.0 }, values);

            OnUi(() => connected = rtu.Connect());
            Assert.True(connected);
            Send(two);
            Assert.True(WaitFor(() => values.Contains(131072 / 65535.0)));
        }
    }
}
