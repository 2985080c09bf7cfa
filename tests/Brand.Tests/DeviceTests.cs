/*
 * Runs the real BrandBDivDevice driver against BDivStandIn, which serves a pseudo-terminal linked
 * under a port name. The tests cover connection, settings, constants, volumes, flash and memory
 * writes, instrument events, timeouts and transmission errors. Each test builds a new port name, a
 * BDivStandIn serving it and a driver connected to it. Dispose disconnects the driver before the
 * BDivStandIn deletes its link. NewAction events are copied into a blocking queue, and Next takes
 * from it until an event of the wanted type arrives.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BRAND.StandIn;
using Xunit;
using static BRAND.BrandBDivDevice;

namespace BRAND.Tests
{
    /// <summary>
    /// Each test serves its own port name with the instrument's stand-in and connects the real
    /// driver to it.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Shared across instances and raised with Interlocked, so the first test uses COM21 and no
        /// two tests share a port name.
        /// </summary>
        static int s_Port = 20;
        readonly string m_Port = "COM" + Interlocked.Increment(ref s_Port);
        readonly BDivStandIn m_StandIn;
        readonly BrandBDivDevice m_Device;
        readonly BlockingCollection<BDivEventArgs> m_Events = new();

        static DeviceTests()
        {
            // The driver blocks the test's pool thread in WaitReady, and the port's DataReceived
            // and the watchdog run on the thread pool: on two cores they could otherwise wait for
            // a new pool thread longer than the watchdog allows.
            ThreadPool.SetMinThreads(16, 16);
        }
        /// <summary>
        /// The BDivStandIn must be built first: it creates the port link that the driver's
        /// constructor connects to, as the IsConnected check in the first test expects.
        /// </summary>
        public DeviceTests()
        {
            m_StandIn = new BDivStandIn(m_Port);
            m_Device = new BrandBDivDevice(m_Port);
            m_Device.NewAction += Record;
        }
        public void Dispose()
        {
            m_Device.Disconnect();
            m_StandIn.Dispose();
        }

        /// <summary>
        /// Copies the fields into a new object, so a queued event keeps its values even if the
        /// driver reuses or changes the one it raised.
        /// </summary>
        void Record(object sender, BDivEventArgs e)
        {
            m_Events.Add(new BDivEventArgs
            {
                EventType = e.EventType, MenuId = e.MenuId, iValue = e.iValue, dValue = e.dValue, sValue = e.sValue
            });
        }
        /// <summary>
        /// Waits up to five seconds for each event and drops events of other types. A later Next
        /// cannot see the dropped events, and with no match in time it throws TimeoutException.
        /// </summary>
        BDivEventArgs Next(BDivCallback type)
        {
            while (m_Events.TryTake(out BDivEventArgs e, 5000))
            {
                if (e.EventType == type)
                    return e;
            }
            throw new TimeoutException("No NewAction " + type);
        }
        /// <summary>
        /// Captures what is written to Console while action runs. The writer is synchronized
        /// because other threads may write at the same time, and the previous output is restored
        /// even when action throws.
        /// </summary>
        static string ConsoleOf(Action action)
        {
            TextWriter saved = Console.Out;
            StringWriter writer = new();
            Console.SetOut(TextWriter.Synchronized(writer));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(saved);
            }
            return writer.ToString();
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            Assert.True(m_Device.IsConnected);
            Assert.Equal(BrandDevice.DeviceId.DTYP_BDiv, m_Device.DeviceType);
            // A second BDivStandIn on the port name with a 0 appended, e.g. COM210 next to COM21.
            using (BDivStandIn secondStandIn = new(m_Port + "0"))
            {
                // Two instruments on two ports answer at the same time.
                BrandBDivDevice second = new(m_Port + "0");
                // Both devices read UCAL forty times at once, and each must keep getting its own
                // instrument's 25.000.
                Parallel.ForEach(new[] { m_Device, second }, device =>
                {
                    for (int i = 0; i < 40; i++)
                    {
                        device.GetUCAL(out double ucal);
                        Assert.Equal(25.0, ucal, 3);
                    }
                });
                second.Disconnect();
            }
            m_Device.Disconnect();
            Assert.False(m_Device.IsConnected);

            // A device built without a port is not connected. Disconnect on it must not fail, and
            // connecting to a port nobody serves gives ERR_PORT.
            BrandBDivDevice nothing = new();
            nothing.Disconnect();
            Assert.Equal(BrandPort.OpenError.ERR_PORT, nothing.Connect("COM99"));
            Assert.False(nothing.IsConnected);
        }

        [Fact]
        public void SettingsReachTheInstrumentAndComeBack()
        {
            // -150 reads back as 24.85, 0.150 below the 25.000 of a fresh BDivStandIn. 5000 reads
            // back as 25.999, not as 30.
            m_Device.SetUCAL(-150);
            m_Device.WaitReady();
            m_Device.GetUCAL(out double ucal);
            Assert.Equal(24.85, ucal, 3);
            m_Device.SetUCAL(5000);
            m_Device.WaitReady();
            m_Device.GetUCAL(out ucal);
            Assert.Equal(25.999, ucal, 3);

            m_Device.SetAPO(12);
            m_Device.SetDecimals(2);
            m_Device.SetDeviceType("NV50");
            m_Device.SetHysterese(3, 2, 1, true);
            BDivConstants c = default;
            // GetDeviceConstants also writes a summary to the console, which is captured here to
            // check the type and decimals.
            string console = ConsoleOf(() => m_Device.GetDeviceConstants(out c));
            Assert.Contains("Typ:NV50 ml; Dezimalstellen:2;", console);
            Assert.Equal(12, c.APOmin);
            Assert.Equal("NV50", c.NVml);
            Assert.Equal((3, 2, 1, true), (c.HystUp, c.HystDown, c.HystRem, c.AutoHyst));
            // The type set as "NV50" comes back from GetTypeAndDP as 50.
            m_Device.GetTypeAndDP(out uint type);
            Assert.Equal(50u, type);
        }

        /// <summary>
        /// Asks for the inspection date the way a derived class can, through the protected
        /// callback selector.
        /// </summary>
        class GlpDevice : BrandBDivDevice
        {
            public GlpDevice(string port) : base(port)
            {
            }
            /// <summary>
            /// A write-only way to set the protected m_BDivCallback. The test below sets it before
            /// GetLongTermValues and expects an event of that type.
            /// </summary>
            public BDivCallback Callback
            {
                set => m_BDivCallback = value;
            }
        }

        [Fact]
        public void InspectionDateIsSetAndReported()
        {
            // The fixture's driver is disconnected first, so that the derived device can open the
            // same port name.
            m_Device.Disconnect();
            GlpDevice device = new(m_Port);
            device.NewAction += Record;
            try
            {
                // SetGLP(12) is expected to give a due date twelve months from today. That date is
                // reported as month and year in the constants and as "month-year" text in the
                // event.
                DateTime due = DateTime.Today.AddMonths(12);
                device.SetGLP(12);
                BDivConstants c = device.Constants;
                Assert.Equal((due.Month, due.Year), (c.GLPm, c.GLPy));
                device.Callback = BDivCallback.CB_GoodLaboratoryPraxis;
                device.GetLongTermValues();
                Assert.Equal(due.Month + "-" + due.Year, Next(BDivCallback.CB_GoodLaboratoryPraxis).sValue);
            }
            finally
            {
                device.Disconnect();
            }
        }

        [Fact]
        public void TitrationVolumeIsReadZeroedAndUndone()
        {
            // Dispense adds 1234 µl and raises an event that arrives as CB_DeviceBusy. Waiting for
            // that event makes sure the volume has changed before it is read as 1.234 ml.
            m_StandIn.Dispense(1234);
            Next(BDivCallback.CB_DeviceBusy);
            m_Device.GetTitrationVolume(out double volume);
            Assert.Equal(1.234, volume, 3);

            // Reading and zeroing in one call raises CB_TitrationVolume with the old 1.234, after
            // which the volume reads 0.
            m_Device.GetVolumeAndPressZeroKey();
            Assert.Equal(1.234, Next(BDivCallback.CB_TitrationVolume).dValue, 3);
            m_Device.GetTitrationVolume(out volume);
            Assert.Equal(0.0, volume);

            m_StandIn.Dispense(500);
            Next(BDivCallback.CB_DeviceBusy);
            // Pressing zero moves the 0.5 ml into the undo volume, which GetUndoVolume returns and
            // which is also raised as CB_UndoVolume.
            m_Device.PressZeroKey();
            m_Device.WaitReady();
            m_Device.GetUndoVolume(out double undo);
            Assert.Equal(0.5, undo, 3);
            Assert.Equal(0.5, Next(BDivCallback.CB_UndoVolume).dValue, 3);
            m_Device.GetTitrationVolume(out volume);
            Assert.Equal(0.0, volume);
        }

        [Fact]
        public void ConstantsComeFromTheInstrument()
        {
            // The expected values are the BDivStandIn's start state as the driver reports it. For
            // example, firmware bytes 2,5 and 1,10 appear as V2.05 and V1.10, and 40 auto-off
            // quarters appear as 10 minutes.
            m_Device.GetDeviceConstants(out BDivConstants c);
            Assert.Equal("V2.05", c.FwAAE);
            Assert.Equal("V1.10", c.FwWAM);
            Assert.Equal("NV25", c.NVml);
            Assert.Equal("BD0012345", c.SerialNumber);
            Assert.Equal("PA4711", c.PANumber);
            Assert.Equal("2026-01-15", c.BCalDate.TrimEnd('\0'));
            Assert.Equal(25.030, c.BCAL, 3);
            Assert.Equal(24.980, c.FCAL, 3);
            Assert.Equal(25.000, c.UCAL, 3);
            Assert.Equal(10, c.APOmin);
            Assert.Equal(1234, c.Lifespan);

            m_Device.GetFirmware(out double aae, out double wam);
            Assert.Equal(2.05, aae, 3);
            Assert.Equal(1.10, wam, 3);
            // GetFirmware also raises CB_Firmware.
            Next(BDivCallback.CB_Firmware);
        }

        [Fact]
        public void FlashWritesAreReadBack()
        {
            Assert.True(m_Device.ClearBrandData());
            Assert.True(m_Device.WriteBrandSerialNumber("AB12345678"));
            Assert.True(m_Device.WriteBrandPANumber("PA-0815"));
            Assert.True(m_Device.WriteBrandCalDate("2026-12-14"));
            Assert.True(m_Device.WriteBrandCAL(-40));
            // (26 << 8) | 6 packs year 26 and month 6 into one value, read back as GLPm0 6 and
            // GLPy0 2026.
            Assert.True(m_Device.WriteBrandGLPoff((26 << 8) | 6));
            m_Device.WaitReady();

            m_Device.GetSerialNumber(out string serial);
            Assert.Equal("AB12345678", serial);
            BDivConstants c = m_Device.Constants;
            Assert.Equal("AB12345678", c.SerialNumber);
            Assert.Equal("PA-0815", c.PANumber);
            Assert.Equal("2026-12-14", c.BCalDate.TrimEnd('\0'));
            Assert.Equal((6, 2026), (c.GLPm0, c.GLPy0));
        }

        [Fact]
        public void MemoryIsWrittenAndReadBack()
        {
            // The seven bytes read from 0x0100 are expected as 77,69,77,45,52,50,0, the ASCII
            // codes of "MEM-42" followed by a zero.
            m_Device.WriteBrandSerialNumber("MEM-42");
            m_Device.SetMemory(0x0100, 7);
            m_Device.WaitReady();
            string console = ConsoleOf(() =>
            {
                m_Device.GetMemory(0x0100, 7);
                m_Device.WaitReady();
            });
            Assert.Contains("77,69,77,45,52,50,0, - GetMemory 7", console);

            // 0x1234 written as brand CAL reads back from 0x8000 as 52,18, that is 0x34 then 0x12,
            // low byte first.
            m_Device.WriteBrandCAL(0x1234);
            m_Device.WaitReady();
            console = ConsoleOf(() =>
            {
                m_Device.GetMemory(0x8000, 2);
                m_Device.WaitReady();
            });
            Assert.Contains("52,18, - GetMemory 2", console);
        }

        [Fact]
        public void SensorAndPistonFollowTheVolume()
        {
            // After 1000 µl, the BDivStandIn reports 1000/5 = 200 for the sensor and 1000/10 = 100
            // for the piston, which the driver joins as "200;100".
            m_StandIn.Dispense(1000);
            Next(BDivCallback.CB_DeviceBusy);
            m_Device.GetSensorPiston(out string sensorPiston);
            Assert.Equal("200;100", sensorPiston);
        }

        [Fact]
        public void InstrumentEventsRaiseNewAction()
        {
            m_StandIn.Zero();
            // The expected text has the serial, the nominal 25, two zero values and Off for the
            // inspection date that the fresh instrument does not have.
            Assert.Equal("BD0012345;25;0.000;0.000;Off", Next(BDivCallback.CB_ZeroDblClick).sValue);
            // The menu event carries the id, then the value's high and low byte, so 300 fits.
            m_StandIn.Menu((int) BDivMenu.AutoPowerOff, 300);
            BDivEventArgs menu = Next(BDivCallback.CB_MenuChanged);
            Assert.Equal(((int) BDivMenu.AutoPowerOff, 300), (menu.MenuId, menu.iValue));
            m_StandIn.Dispense(250);
            Next(BDivCallback.CB_DeviceBusy);

            // After 0.250 ml has been dispensed, the requested double-click data shows it in the
            // third field.
            m_Device.GetDblClick();
            Assert.Equal("BD0012345;25;0.250;0.000;Off", Next(BDivCallback.CB_GetDblClick).sValue);
        }

        [Fact]
        public void TimeoutsAndTransmissionErrorsAreReportedOnce()
        {
            // While the BDivStandIn is off it answers nothing, so GetUCAL gives up and leaves 0.0.
            // After On, the next read works again.
            m_StandIn.Off();
            m_Device.GetUCAL(out double ucal);
            Assert.Equal(0.0, ucal);
            m_StandIn.On();
            m_Device.GetUCAL(out ucal);
            Assert.Equal(25.0, ucal, 3);

            // Parse1Byte feeds one byte as if it came from the port. 0x15 is a NAK, so the next
            // WaitReady returns false and the one after true: the error is reported once.
            m_Device.Parse1Byte(0x15);
            Assert.False(m_Device.WaitReady());
            Assert.True(m_Device.WaitReady());

            // A block for code 008 with check byte 0x00, where 0x03 XOR the characters gives 0x07.
            // The mismatch is likewise reported as a failure only once.
            foreach (byte b in new byte[] { 0x02, (byte) '0', (byte) '0', (byte) '8', (byte) '=', (byte) '0', (byte) '1', 0x03, 0x00 })
                m_Device.Parse1Byte(b);
            Assert.False(m_Device.WaitReady());
            Assert.True(m_Device.WaitReady());
        }
    }
}
