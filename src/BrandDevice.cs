/*
 * Base for a device attached to a BrandPort. Connect picks and opens a serial port and links it
 * back to this device. Incoming bytes land in the port's input FIFO and are handed to
 * ParseNewData, and the port's watchdog calls Timeout, which derived classes supply.
 */
using System;
using System.Timers;

namespace BRAND
{
    public abstract class BrandDevice
    {
        public enum DeviceId
        {
            DTYP_UNKNOWN,
            DTYP_HSe,
            DTYP_TFPe,
            DTYP_BDiv
        }
        public enum DeviceError : ushort
        {
            ERR_NONE = 0,

            ERR_INVALID_FNCODE = 1001,
            ERR_TIMEOUT,
            ERR_POINTER,
            ERR_EMPTY,
            ERR_FORMAT,
            ERR_CODE,
            ERR_STRCUT,
            ERR_ARGUMENT,
            ERR_CONFIRM,
            ERR_NAK,
            ERR_OPEN_COM,
            ERR_INT_RS232,
            ERR_IS_OPEN,
            ERR_BUFLEN,
            ERR_PORT,
            ERR_MEMORY,
            ERR_ISBUSY,
            ERR_UNKNOWN = 1100,

            // SERIAL ERROR
            ERR_BCC = 1500,
        }

        protected DeviceId m_Type;
        public BrandPort IoPort;
        protected string SerNum;

        public BrandDevice()
        {
            SerNum = "00A0000000";
            IoPort = null;
            m_Type = DeviceId.DTYP_UNKNOWN;
        }
        private static void OnTimeout(object source, ElapsedEventArgs e)
        {
            Console.WriteLine("Hello World!");
        }
        /// <summary>
        /// The open result is discarded, so check IsConnected afterwards.
        /// </summary>
        public BrandDevice(string port) : this()
        {
            _ = Connect(port);
        }
        public void Disconnect()
        {
            IoPort?.CloseConnection();
        }
        public DeviceId DeviceType => m_Type;
        public bool IsConnected
        {
            get
            {
                if (IoPort == null)
                    return false;
                return IoPort.IsConnected;
            }
        }
        /// <summary>
        /// Port must start with "COM" and have at least three characters, or Substring throws.
        /// "COM5" opens that port, while plain "COM" tries the installed ports in ascending number
        /// order and stops at the first that opens. Device is set before opening because received
        /// data is dropped while the port has no device.
        /// </summary>
        public BrandPort.OpenError Connect(string Port)
        {
            if (Port.Substring(0, 3).CompareTo("COM") == 0)
            {
                BrandSerialPort serialPort = new();
                if (Port.Length > 3)
                {
                    serialPort.Device = this;
                    // Here IoPort is assigned before the open attempt, so it refers to the port
                    // even when opening fails. In the search branch it is assigned only on
                    // success.
                    IoPort = serialPort;
                    _ = serialPort.OpenConnection(Port);
                }
                else
                {   /* Schnittstelle suchen */
                    serialPort.Device = this;
                    string[] portNames = BrandUtilities.GetInstalledPorts();
                    foreach (string s in portNames)
                    {
                        if (s.Substring(0, 3).CompareTo("COM") == 0)
                        {
                            if (serialPort.OpenConnection(s))
                                break;
                        }
                    }
                }
                if (serialPort.IsConnected)
                {
                    IoPort = serialPort;
                    return BrandPort.OpenError.ERR_NONE;
                }
            }
            return BrandPort.OpenError.ERR_PORT;
        }
        /// <summary>
        /// Reads only as many bytes as the FIFO held at the start, so bytes added meanwhile wait
        /// for the next call. Each byte is written to the console.
        /// </summary>
        public virtual void ParseNewData()
        {
            for (int remaining = IoPort.m_DevIn.FiFoCount; remaining > 0; remaining--)
            {
                try
                {
                    byte c = IoPort.m_DevIn.FiFoRead();
                    Console.WriteLine(c);
                }
                catch
                {
                    break;
                }
            }
        }

        public abstract void Timeout();
    }
}
