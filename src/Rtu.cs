/*
 * Reads a serial port on a background thread, splits the byte stream into six-byte frames that
 * start with 0xDA and end with 0xEE, and passes each frame's scaled value and bytes to the
 * _parsing callback. A one-second DispatcherTimer turns the running frame count into a per-second
 * rate for _receiveRateCall. GetInstance hands out one shared object. Connect opens the port and
 * starts the thread and timer, and Close stops them and zeroes the counters. The frame count is
 * written by the read thread and read by the timer tick.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;

namespace Communication
{
    public class Rtu
    {
        public SerialPort _serialPort; 
        public SerialInfo _serialInfo;
        /// <summary>
        /// Shared instance; GetInstance keeps the SerialInfo from its first call and ignores the
        /// argument afterwards.
        /// </summary>
        static Rtu _instance;
        public Action<double, List<byte>> _parsing;
        public Action<int> _receiveRateCall;
        /// <summary>
        /// 用于解析的数据帧
        /// </summary>
        public List<byte> _oneFrameByte = new List<byte>();
        /// <summary>
        /// Holds the unconsumed tail of the previous read, _receiveCnt bytes long, which is placed
        /// in front of the next read.
        /// </summary>
        byte[] _frameRecvBuffer = new byte[1023]; //串口数据缓冲区
        public Int32 _receiveCnt = 0;

        /// <summary>
        /// 接收帧计数
        /// </summary>
        public Int32 _frameReceiveAll = 0;
        /// <summary>
        /// Frame count at the previous tick; its difference from _frameReceiveAll is the rate.
        /// </summary>
        public Int32 _preFrameReceiveAll = 0;
        /// <summary>
        /// 帧接收速率
        /// </summary>
        public Int32 _frameReceiveRate = 0;
        private Int32 readByteCnt = 0;
        DispatcherTimer timer;

        private Thread readThread;
        Rtu(SerialInfo info)
        {
            _serialPort = new SerialPort();
            _serialInfo = info;
            // DispatcherTimer raises Tick on the dispatcher of the thread that creates it, here
            // once a second.
            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(Timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 1);
        }

      
        void Timer_Tick(object sender, EventArgs e)
        {
            // Example: 1200 frames counted now and 1150 at the last tick give a rate of 50.
            _frameReceiveRate = _frameReceiveAll - _preFrameReceiveAll;
            _preFrameReceiveAll = _frameReceiveAll;
            if(_receiveRateCall != null)
            {
                _receiveRateCall(_frameReceiveRate);
            }
        }
        public static Rtu GetInstance(SerialInfo info)
        {
            if (_instance == null)
            {
                _instance = new Rtu(info);
            }
            return _instance;
        }
        /// <summary>
        /// 连接控制器
        /// </summary>
        /// <returns>连接成功返回true，失败返回false</returns>
        public bool Connect()
        {
            bool ret = true;
            try
            {
                // Closing first stops the old read thread before a new one is made.
                if (_serialPort.IsOpen)
                {
                    Close();
                }
                _serialPort.PortName  = _serialInfo.PortName;
                _serialPort.BaudRate  = _serialInfo.Bauds;
                _serialPort.DataBits  = _serialInfo.DataBit;
                _serialPort.StopBits  = _serialInfo.StopBits;
                _serialPort.Parity    = _serialInfo.Parity;
                readThread            = new Thread(new ThreadStart(ReadData));
                _serialPort.Open();
                timer.Start();
                readThread.IsBackground = true;
                readThread.Start();
            }
            catch (Exception ex)
            {
                // Any failure, such as the port not opening, is reported only through the false
                // return.
                ret = false;
            }
            return ret;
        }
        private void ReadData()
        {
            Int32 len = 0;
            while (true)
            {
                if (_serialPort.IsOpen && _serialPort.BytesToRead > 0)
                {
                    len = _serialPort.BytesToRead;
                    if (len >= 1)
                    {
                        readByteCnt += len;
                        // Puts the leftover bytes and the new bytes in one array, so a frame split
                        // across reads is still found.
                        byte[] dataTmp = new byte[_receiveCnt + len];
                        Array.Copy(_frameRecvBuffer, dataTmp, _receiveCnt);
                        try
                        {
                            _serialPort.Read(dataTmp, _receiveCnt, len);
                            // A frame is sought at each byte; a partial one waits for the next read.
                            Int32 index = 0;
                            for (; dataTmp.Length - index >= 6; index++)
                            {
                                if (dataTmp[index] == 0xDA && dataTmp[index + 5] == 0xEE)
                                {
                                    byte[] valueBytes = new byte[4];
                                    valueBytes[0] = dataTmp[index + 4];
                                    valueBytes[1] = dataTmp[index + 3];
                                    valueBytes[2] = dataTmp[index + 2];
                                    valueBytes[3] = dataTmp[index + 1];
                                    // Bytes 1-4 are reversed into valueBytes before
                                    // BitConverter.ToInt32, so the frame carries the value most
                                    // significant byte first on a little-endian host. Example: raw 00
                                    // 01 00 00 gives 65536 / 65535.0, about 1.00002.
                                    double data = BitConverter.ToInt32(valueBytes, 0) / 65535.0;
                                    // The shared list is cleared right after the callback, so a
                                    // callback must copy the bytes to keep them.
                                    _oneFrameByte.AddRange(new ArraySegment<byte>(dataTmp, index, 6));
                                    if (_parsing != null)
                                    {

                                        _parsing(data, _oneFrameByte);
                                    }
                                    _frameReceiveAll++;
                                    _oneFrameByte.Clear();
                                    // Together with the loop increment this moves past the whole
                                    // six-byte frame.
                                    index += 5;
                                }
                            }
                            // Example: 13 bytes with a frame at 0 and none at 6 or 7 leave index
                            // at 8, so bytes 8 to 12 are carried over.
                            _receiveCnt = dataTmp.Length - index;
                            Array.Copy(dataTmp, index, _frameRecvBuffer, 0, _receiveCnt);
                        }
                        catch (TimeoutException)
                        {

                        }
                        // Wraps the byte tally past 30000 so it stays bounded.
                        if (readByteCnt > 30000)
                        {
                            readByteCnt = 0;
                        }
                    }
                }
                // Short pause between polls so the loop does not spin.
                Thread.Sleep(2);
            }
        }
        /// <summary>
        /// 关闭控制器
        /// </summary>
        public void Close()
        {
            if (_serialPort.IsOpen)
            {
                // Abort ends the endless read loop, and Join waits for it before the port is
                // closed.
                readThread.Abort();
                readThread.Join();
                _serialPort.Close();
                timer.Stop();
                // Zeroing both counters makes the rate start fresh on the next Connect.
                _frameReceiveAll = 0;
                _preFrameReceiveAll = 0;
            }
        }
    }
}
