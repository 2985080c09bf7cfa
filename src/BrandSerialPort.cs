/*
 * Serial-line implementation of BrandPort at 9600 baud, 8 data bits, no parity and two stop bits.
 * OpenConnection opens the port and uses DTR as a handshake: a device counts as connected only if
 * it answers with the RDY byte. OnDevInput copies received bytes into the inherited input FIFO and
 * passes them to Device.ParseNewData. SendToDevice writes commands and can arm the watchdog.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace BRAND
{
    public class BrandSerialPort : BrandPort
    {
        protected System.IO.Ports.SerialPort Connection = new();
        public string COMport => Connection.PortName;

        private bool InitSerialPort()
        {
            PortType = ConnectionType.SerialPort;
            Connection.BaudRate = 9600;
            Connection.DataBits = 8;
            Connection.DtrEnable = false;
            Connection.Parity = Parity.None;
            Connection.StopBits = StopBits.Two;
            // The handlers are attached once here. CloseConnection detaches them and
            // OpenConnection does not attach them again, so a reopened instance gets no input
            // events.
            Connection.DataReceived += OnDevInput;
            Connection.ErrorReceived += OnDevError;
            return true;
        }
        public BrandSerialPort()
        {
            _ = InitSerialPort();
        }
        public BrandSerialPort(string PortName)
        {
            _ = InitSerialPort();
            Connection.PortName = PortName;
            _ = OpenConnection(PortName);
        }
        /// <summary>
        /// The flag is static, so every instance shares it: while any port is in OpenConnection, a
        /// call on any other instance returns false at once.
        /// </summary>
        private static bool sema = false;
        /// <summary>
        /// Returns true only when the device answered RDY, after up to three attempts that raise
        /// DTR and wait up to 500 ms for one byte. RDY keeps DTR raised; any other byte lowers it
        /// and stops. A timeout lowers DTR, waits 200 ms and retries. The worst case is about 400 +
        /// 3 × (500 + 200) = 2500 ms. A port left without DTR is closed before returning.
        /// </summary>
        public override bool OpenConnection(string port)
        {
            if (sema)
                return false;
            sema = true;
            m_UI32err = 0;
            try
            {
                if (Connection.IsOpen)
                    Connection.Close();
                Connection.PortName = port;
                Connection.DtrEnable = false;
                Connection.WriteTimeout = 500;
                Connection.ReadTimeout = 500;
                Connection.Open();
                if (Connection.IsOpen)
                {
                    Thread.Sleep(400);
                    int attempt;
                    for (attempt = 0; attempt < 3; attempt++)
                    {
                        Connection.DtrEnable = true;
                        try
                        {
                            byte received = (byte)Connection.ReadByte();
                            if (received == (byte)PtkByte.RDY)
                            {
                                m_PortName = port;
                                m_TextErr = "No Error(s) detected!";
                            }
                            else
                            {
                                Connection.DtrEnable = false;
                            }

                            break;
                        }
                        catch (TimeoutException)
                        {
                            Connection.DtrEnable = false;
                            Thread.Sleep(200);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("nicht offen");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Error codes are OR'd into m_UI32err, which is cleared at the start of each call.
                m_UI32err |= (uint)OpenError.ERR_OTHER_PROG;
                m_TextErr = ex.ToString();
            }
            catch (InvalidOperationException ex)
            {
                m_UI32err |= (uint)OpenError.ERR_ALREADY_OPEN;
                m_TextErr = ex.ToString();
            }
            catch (System.IO.IOException ex)
            {
                m_UI32err |= (uint)OpenError.ERR_UNKNOWN;
                m_TextErr = ex.ToString();
            }
            catch (TimeoutException ex)
            {
                m_UI32err |= (uint)OpenError.ERR_TIMEOUT_BDIV;
                m_TextErr = ex.ToString();
            }
            finally
            {
                // The flag is released on every path, including exceptions not caught above, so
                // later opens are not blocked.
                sema = false;
            }

            if (!Connection.DtrEnable)
                Connection.Close();
            return Connection.DtrEnable;
        }
        /// <summary>
        /// Disposes the SerialPort object. Exceptions are recorded in m_UI32err and m_TextErr
        /// instead of being thrown.
        /// </summary>
        public override void CloseConnection()
        {
            try
            {
                Connection.DataReceived -= OnDevInput;
                Connection.ErrorReceived -= OnDevError;
                if (Connection.IsOpen)
                {
                    Connection.DtrEnable = false;
                    Connection.Close();
                    Connection.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                m_UI32err |= (uint)OpenError.ERR_UNKNOWN;
                m_TextErr = ex.ToString();
            }
        }
        public override bool IsConnected => Connection.IsOpen;
        private int loop = 0;
        private readonly object m_InputLock = new();

        public void OnDevInput(object sender, SerialDataReceivedEventArgs e)
        {
            if (sender is SerialPort port)
            {
                if (Device == null)
                    return; /* noch kein Device verbunden */
                // Events arrive on pool threads: the lock lets one event of this port at a time
                // drain and parse. The counter still keeps a nested call on the same thread from
                // parsing.
                lock (m_InputLock)
                {
                    loop++;
                    try
                    {
                        // Only character events drain the port; end-of-file character events are
                        // ignored.
                        if (e.EventType == SerialData.Chars)
                        {
                            // Reads byte by byte until the driver buffer is empty. A full input
                            // FIFO or a read error stops the loop and leaves the rest for the next
                            // event.
                            while (port.BytesToRead > 0)
                            {
                                try
                                {
                                    byte b = (byte)Connection.ReadByte();
                                    m_DevIn.FiFoWrite(b);
                                }
                                catch
                                {
                                    break;
                                }
                            }
                            // ParseNewData runs inside the lock on the event thread, so further
                            // input events for this port wait until it returns.
                            if (loop == 1)
                                Device.ParseNewData();
                            else
                                Console.WriteLine("Loop - Bedingung {0}:", loop);
                        }
                    }
                    finally
                    {
                        loop--;
                    }
                }
            }
        }
        public void OnDevError(object sender, SerialErrorReceivedEventArgs e)
        {
            switch (e.EventType)
            {
                case SerialError.RXOver:
                    break;
                case SerialError.Overrun:
                    break;
                case SerialError.RXParity:
                    break;
                case SerialError.Frame:
                    break;
            }
        }
        /// <summary>
        /// Write blocks up to 1000 ms and throws TimeoutException if the bytes can't be sent. With
        /// toms &gt; 0 the watchdog is armed after writing and calls Device.Timeout unless stopped
        /// in time.
        /// </summary>
        public override void SendToDevice(byte[] cmd, int len, uint toms)
        {
            Connection.WriteTimeout = 1000;
            Connection.Write(cmd, 0, len);
            if (toms > 0)
                StartWatchdog(toms);
        }
    }
}
