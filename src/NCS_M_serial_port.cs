using System.IO.Ports;

namespace NCS_M_Parametrization.Model
{
    /// <summary>
    /// The one serial port shared by every view model. Serial settings are SerialPort's defaults,
    /// but reads time out, so a port with no sensor throws System.TimeoutException.
    /// </summary>
    public class NCS_M_serial_port
    {
        private static readonly NCS_M_serial_port _instance = new NCS_M_serial_port();

        private readonly SerialPort port = new SerialPort { ReadTimeout = 500 };

        public static NCS_M_serial_port instance()
        {
            return _instance;
        }

        public void close()
        {
            if (port.IsOpen)
                port.Close();
        }

        public void portname(string name)
        {
            port.PortName = name;
            port.Open();
        }

        public void write(byte[] buffer, int offset, int count)
        {
            port.Write(buffer, offset, count);
        }

        /// <summary>
        /// Reads until all count bytes are there, since a frame may arrive in pieces.
        /// </summary>
        public void read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int received = port.Read(buffer, offset, count);
                offset += received;
                count -= received;
            }
        }

        public void discardinbuffer()
        {
            port.DiscardInBuffer();
        }
    }
}
