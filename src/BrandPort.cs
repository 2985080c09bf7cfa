/*
 * Base transport for a device, holding the input and output FIFOs, the last error code and text,
 * and a watchdog timer. BrandSerialPort overrides OpenConnection, CloseConnection, IsConnected and
 * SendToDevice. The base versions do nothing and report no connection.
 */
using System.IO.Ports;
using System.Threading;
using System.Timers;

namespace BRAND
{
    public class BrandPort
    {
        public enum PtkByte : byte
        {
            STX = 2,
            ETX = 3,
            EOT = 4,
            ENQ = 5,
            ACK = 6,
            NAK = 21,
            RDY = 0x87,
            EVT = 146,
            RST = 153,
        }
        public enum OpenError
        {
            ERR_NONE = 0,
            ERR_PORT,
            ERR_OTHER_PROG,
            ERR_TIMEOUT_BDIV,
            ERR_ALREADY_OPEN,
            ERR_UNKNOWN
        }
        public enum ConnectionType
        {
            SerialPort = 1,
            Funkmodul = 2
        }
        public uint m_UI32err;
        public string m_TextErr;
        /// <summary>
        /// Each FIFO holds 2512 bytes, and a write to a full FIFO throws.
        /// </summary>
        public FiFoBuffer m_DevIn = new FiFoBuffer(2512);
        public FiFoBuffer m_DevOut = new FiFoBuffer(2512);
        public string m_PortName;
        public System.Timers.Timer Watchdog;
        public ConnectionType PortType;
        public BrandDevice Device;

        public BrandPort()
        {
            m_UI32err = 0;
            m_TextErr = "No Error(s) detected!";
            Watchdog = new System.Timers.Timer
            {
                Enabled = false,
                Interval = 2000,
            };
            Watchdog.Elapsed += OnWatchdog;
        }
        /// <summary>
        /// One-shot: fires once after toms milliseconds unless StopWatchdog is called first.
        /// </summary>
        public void StartWatchdog(uint toms)
        {
            Watchdog.Interval = toms;
            Watchdog.AutoReset = false;
            Watchdog.Start();
        }
        public void StopWatchdog()
        {
            Watchdog.Stop();
        }
        /// <summary>
        /// Runs on a timer thread, not on the thread that sent, and throws if Device is not set.
        /// </summary>
        public void OnWatchdog(object source, ElapsedEventArgs e)
        {
            Device.Timeout();
        }

        public virtual bool OpenConnection(string PortName)
        {
            m_PortName = PortName;
            return false;
        }
        public virtual void CloseConnection()
        {
        }
        public virtual bool IsConnected => false;

        public virtual void SendToDevice(byte[] cmd, int len, uint toms)
        {
        }
    }
}
