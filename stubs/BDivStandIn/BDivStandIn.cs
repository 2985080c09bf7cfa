// Stand-in for the BDiv instrument, which no machine here has. It serves the instrument's side of
// the RS232 protocol on a pseudo-terminal, linked as ./COMn in the current folder, and answers
// every command from its own state. DTR is read from /tmp/ptsN.lines, which stubs/modemlines.c
// writes in the host program; while DTR is low it sends no events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace BRAND.StandIn
{
    public class BDivStandIn : IDisposable
    {
        const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, NAK = 0x15;
        const byte RDY = 0x87, EVT = 0x92, RST = 0x99;
        const int TIOCM_DTR = 0x002;
        const int O_RDWR = 2, O_NOCTTY = 0x100;
        const int TypeBits = 0x40 | 0x01 | 0x02 | 0x04;
        // Zeit eines Blocks auf der Leitung (9600 Baud, etwa 1 ms je Byte): vorher antwortet
        // auch das Gerät nicht.
        const int LineMs = 10;

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);
        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);

        readonly object m_Lock = new();
        readonly string m_PortName;
        readonly string m_LinesFile;
        readonly FileStream m_Master;
        volatile bool m_Disposed;
        bool m_On = true;
        bool m_Dtr;

        // Zustand des Geräts
        readonly byte[] m_Memory = new byte[0x10000];
        readonly byte[] m_Firmware = { 2, 5, 1, 10 };
        ushort m_System = 0x01 | 0x10;
        short m_UserCal;
        short m_ServiceCal = -20;
        short m_FactoryCal = 30;
        ushort m_ApoQuarters = 40;
        ushort m_Hysteresis = 0x8C41;
        int m_KeyMask;
        int m_GlpYear;
        int m_GlpMonth;
        ushort m_Lifespan = 1234;
        uint m_Volume;
        uint m_UndoVolume;
        ushort m_TransferAdr;
        ushort m_TransferLen;

        public string SlaveName { get; }

        public BDivStandIn(string portName)
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
            SlaveName = Marshal.PtrToStringAnsi(ptsname(fd));
            m_Master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 0);
            m_LinesFile = "/tmp/pts" + SlaveName.Substring("/dev/pts/".Length) + ".lines";
            File.Delete(m_LinesFile);
            m_PortName = portName;
            File.Delete(portName);
            File.CreateSymbolicLink(portName, SlaveName);

            // Flash ab 0x8000 gelöscht, dann BrandCAL, GLPoff, Seriennummer, PA-Nummer, Kalibrierdatum
            Array.Fill(m_Memory, (byte) 0xFF, 0x8000, 0x8000);
            m_Memory[0x8000] = 30;
            m_Memory[0x8001] = 0;
            m_Memory[0x8002] = 0;
            m_Memory[0x8003] = 0;
            WriteText(0x8004, "BD0012345");
            WriteText(0x800E, "PA4711");
            WriteText(0x8018, "2026-01-15");

            new Thread(Serve) { IsBackground = true }.Start();
            new Thread(WatchDtr) { IsBackground = true }.Start();
        }

        public void Dispense(uint microlitres)
        {
            lock (m_Lock)
            {
                m_Volume += microlitres;
                SendEvent(50, Array.Empty<byte>());
            }
        }
        public void Zero()
        {
            lock (m_Lock)
                SendEvent(51, DblClick());
        }
        public void Menu(int id, int value)
        {
            lock (m_Lock)
                SendEvent(52, new[] { (byte) id, (byte) (value >> 8), (byte) value });
        }
        public void Off()
        {
            lock (m_Lock)
                m_On = false;
        }
        public void On()
        {
            lock (m_Lock)
                m_On = true;
        }
        public void Dispose()
        {
            m_Disposed = true;
            File.Delete(m_PortName);
            m_Master.Dispose();
        }

        void WriteText(int adr, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text + '\0');
            Array.Copy(bytes, 0, m_Memory, adr, bytes.Length);
        }
        void Send(params byte[] bytes)
        {
            try
            {
                m_Master.Write(bytes, 0, bytes.Length);
            }
            catch (IOException)
            {
                // keine Gegenstelle
            }
        }
        /// <summary>
        /// lead, 02 d d d = HEX 03 BCC, RDY; BCC is 0x03 XOR the code digits, '=' and HEX.
        /// </summary>
        static byte[] Block(byte lead, int code, byte[] data)
        {
            List<byte> block = new() { lead, STX };
            byte bcc = ETX;
            foreach (char c in code.ToString("D3") + "=" + Convert.ToHexString(data))
            {
                block.Add((byte) c);
                bcc ^= (byte) c;
            }
            block.Add(ETX);
            block.Add(bcc);
            block.Add(RDY);
            return block.ToArray();
        }
        void SendEvent(int code, byte[] data)
        {
            if (!m_On || !m_Dtr)
                return;
            Send(Block(EVT, code, data));
        }

        void WatchDtr()
        {
            while (!m_Disposed)
            {
                bool dtr = m_Dtr;
                try
                {
                    dtr = (int.Parse(File.ReadAllText(m_LinesFile)) & TIOCM_DTR) != 0;
                }
                catch (Exception ex) when (ex is IOException || ex is FormatException)
                {
                    // leer oder nicht lesbar: letzter Stand bleibt
                }
                if (dtr && !m_Dtr)
                {
                    Thread.Sleep(20);
                    lock (m_Lock)
                    {
                        m_Dtr = true;
                        if (m_On)
                            Send(RDY);
                    }
                }
                else
                    m_Dtr = dtr;
                Thread.Sleep(5);
            }
        }

        void Serve()
        {
            byte[] buffer = new byte[256];
            List<byte> frame = new();
            bool inFrame = false;
            while (!m_Disposed)
            {
                int n;
                try
                {
                    n = m_Master.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    n = 0;  // keine Gegenstelle offen
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                if (n == 0)
                    Thread.Sleep(10);
                for (int i = 0; i < n; i++)
                {
                    byte b = buffer[i];
                    if (b == RST)
                    {
                        frame.Clear();
                        inFrame = true;
                        continue;
                    }
                    if (!inFrame)
                        continue;
                    frame.Add(b);
                    if (frame[0] != EOT)
                        inFrame = false;
                    else if (frame.Count > 1 && frame[1] == STX)
                    {
                        int etx = frame.IndexOf(ETX, 2);
                        if (etx > 0 && frame.Count == etx + 2)
                        {
                            inFrame = false;
                            SetFrame(frame.GetRange(2, etx - 2).ToArray(), frame[etx + 1]);
                        }
                    }
                    else if (b == ENQ)
                    {
                        inFrame = false;
                        GetFrame(Encoding.ASCII.GetString(frame.GetRange(1, frame.Count - 2).ToArray()));
                    }
                }
            }
        }

        void SetFrame(byte[] body, byte bcc)
        {
            lock (m_Lock)
            {
                if (!m_On)
                    return;
                Thread.Sleep(LineMs);
                byte check = ETX;
                foreach (byte b in body)
                    check ^= b;
                string text = Encoding.ASCII.GetString(body);
                bool applied = false;
                try
                {
                    applied = check == bcc && text.Length >= 3 && Apply(int.Parse(text.Substring(0, 3)), text.Substring(3));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is OverflowException)
                {
                }
                if (applied)
                    Send(ACK, RDY);
                else
                    Send(NAK);
            }
        }

        void GetFrame(string code)
        {
            lock (m_Lock)
            {
                if (!m_On)
                    return;
                Thread.Sleep(LineMs);
                byte[] data = null;
                if (code.Length != 3 || !int.TryParse(code, out int nr) || (data = Reply(nr)) == null)
                {
                    Send(NAK);
                    return;
                }
                Send(Block(ACK, nr, data));
            }
        }

        static byte[] Big(uint value, int n)
        {
            byte[] bytes = new byte[n];
            for (int i = n - 1; i >= 0; i--, value >>= 8)
                bytes[i] = (byte) value;
            return bytes;
        }
        static byte[] Join(params byte[][] parts)
        {
            List<byte> all = new();
            foreach (byte[] part in parts)
                all.AddRange(part);
            return all.ToArray();
        }
        int NominalMl => (m_System & 0x40) != 0 ? 10 : (m_System & 0x01) != 0 ? 25 : (m_System & 0x02) != 0 ? 50 : (m_System & 0x04) != 0 ? 100 : 0;

        byte[] DblClick()
        {
            byte[] serial = new byte[9];
            Array.Fill(serial, (byte) 0xFF);
            for (int i = 0; i < 9 && m_Memory[0x8004 + i] != 0 && m_Memory[0x8004 + i] != 0xFF; i++)
                serial[i] = m_Memory[0x8004 + i];
            return Join(serial, new byte[] { 0, (byte) NominalMl }, Big(m_Volume, 4), Big((ushort) m_UserCal, 2),
                new[] { (byte) m_GlpYear, (byte) m_GlpMonth });
        }

        byte[] Reply(int code)
        {
            switch (code)
            {
                case 1:     // GET_FIRMWARE
                    return m_Firmware;
                case 7:     // GET_AND_ZERO
                    byte[] volume = Big(m_Volume, 4);
                    m_UndoVolume = m_Volume;
                    m_Volume = 0;
                    return volume;
                case 8:     // GET_TIT_VOLUME
                    return Big(m_Volume, 4);
                case 9:     // GET_UNDO_VOLUME
                    return Big(m_UndoVolume, 4);
                case 10:    // GET_PISTON: Sensor und Kolben folgen dem Volumen
                    return Join(Big((m_Volume / 5) & 0x7FFF, 2), Big((m_Volume / 10) & 0x7FFF, 2));
                case 11:    // GET_MEMORY
                    return m_Memory.AsSpan(m_TransferAdr, Math.Min(m_TransferLen, m_Memory.Length - m_TransferAdr)).ToArray();
                case 12:    // GET_ROM_DATA
                    return m_Memory.AsSpan(0x8000, 36).ToArray();
                case 13:    // GET_KEYS
                    return Join(Big(m_Hysteresis, 2), Big(m_System, 2), Big((ushort) m_ServiceCal, 2), Big((ushort) m_FactoryCal, 2),
                        Big((ushort) m_UserCal, 2), Big(m_ApoQuarters, 2), new[] { (byte) m_GlpYear, (byte) m_GlpMonth }, Big(m_Lifespan, 2));
                case 15:    // GET_TRANSFER
                    return Join(Big(m_TransferAdr, 2), Big(m_TransferLen, 2));
                case 17:    // GET_DBL_CLICK
                    return DblClick();
            }
            return null;
        }

        bool Apply(int code, string args)
        {
            string[] values = args.TrimStart('=').Split(',');
            switch (code)
            {
                case 101:   // SET_KEY_MASK
                    m_KeyMask = int.Parse(values[0]);
                    break;
                case 103:   // SET_DBL_CLICK
                case 108:   // SET_PASS_THRU
                case 110:   // SET_RS232_RESET
                case 112:   // SET_KEYS
                case 120:   // SET_ADJUST_WAM
                    break;
                case 104:   // SET_PRESS_ZERO
                    m_UndoVolume = m_Volume;
                    m_Volume = 0;
                    break;
                case 105:   // SET_FLASH
                case 106:   // SET_MEMORY
                    byte[] data = Convert.FromHexString(values[0]);
                    Array.Copy(data, 0, m_Memory, m_TransferAdr, data.Length);
                    break;
                case 107:   // SET_APO_TIME
                    m_ApoQuarters = ushort.Parse(values[0]);
                    break;
                case 109:   // SET_DEV_TYPE
                    m_System = (ushort) ((m_System & ~TypeBits) | (int.Parse(values[0]) & TypeBits));
                    break;
                case 113:   // SET_FLUSH
                    int from = int.Parse(values[0]);
                    Array.Fill(m_Memory, (byte) 0xFF, from, m_Memory.Length - from);
                    break;
                case 114:   // SET_FCAL
                    m_FactoryCal = (short) (int.Parse(values[0]) - 25000);
                    break;
                case 115:   // SET_UCAL
                    m_UserCal = (short) (int.Parse(values[0]) - 25000);
                    break;
                case 116:   // SET_GLP: Wert + 1 Monate ab heute, unter 0 kein Prüftermin
                    int months = int.Parse(values[0]);
                    DateTime date = DateTime.Today.AddMonths(months + 1);
                    m_GlpYear = months < 0 ? 0 : date.Year - 2000;
                    m_GlpMonth = months < 0 ? 0 : date.Month;
                    break;
                case 117:   // SET_DECIMALS
                    m_System = (ushort) (int.Parse(values[0]) != 0 ? m_System | 0x10 : m_System & ~0x10);
                    break;
                case 119:   // SET_TRANSFER
                    m_TransferAdr = ushort.Parse(values[0]);
                    m_TransferLen = ushort.Parse(values[1]);
                    break;
                case 121:   // SET_HYSTERESE
                    m_Hysteresis = ushort.Parse(values[0]);
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
