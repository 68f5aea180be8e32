/*
 * Holds the serial port settings: port name, baud rate, data bits, stop bits and parity, set
 * through properties.
 */
using System;
using System.IO.Ports;

namespace Communication
{
    /// <summary>
    /// 串口参数
    /// </summary>
    public class SerialInfo
    {
        public String PortName { get; set; }
        public Int32 Bauds { get; set; }
        public Int32 DataBit { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
    }
}
