/*
 * Reads an environment file, either the first argument or Devices.Evm, and goes through its
 * devices one at a time. Each device gets a driver on its port. If that driver is connected, the
 * loop hooks NewAction to echo instrument events, prints the constants and titration volume, and
 * disconnects before moving to the next device.
 */
using System;
using BRAND;

namespace BRAND.Example
{
    /// <summary>
    /// Connects to every instrument of an environment file and prints its constants and titration
    /// volume.
    /// </summary>
    internal static class Program
    {
        static void Main(string[] args)
        {
            BrandConfig config = new();
            // A load that returns zero only prints ErrorString; the program still goes on to the
            // loop over DeviceCount.
            if (config.LoadConfiguration(args.Length > 0 ? args[0] : "Devices.Evm") == 0)
                Console.WriteLine("Keine Geräte: {0}", config.ErrorString);
            for (int i = 0; i < config.DeviceCount; i++)
            {
                BDivCfg cfg = config.GetDevice(i);
                BrandBDivDevice device = new(cfg.COMx);
                if (!device.IsConnected)
                {
                    Console.WriteLine("{0} on {1}: not connected", cfg.Name, cfg.COMx);
                    continue;
                }
                Console.WriteLine("{0} on {1}: connected", cfg.Name, cfg.COMx);
                device.NewAction += (sender, e) => Console.WriteLine("NewAction {0}: dValue={1} sValue={2}", e.EventType, e.dValue, e.sValue);

                device.GetDeviceConstants(out BrandBDivDevice.BDivConstants c);
                Console.WriteLine("Firmware AAE {0}, WAM {1}; {2}", c.FwAAE, c.FwWAM, c.NVml);
                // BCalDate can carry trailing NUL characters, so it is trimmed before printing, as
                // the device tests also do before comparing it.
                Console.WriteLine("Serial number {0}, PA number {1}, calibrated {2}", c.SerialNumber, c.PANumber, c.BCalDate.TrimEnd('\0'));
                Console.WriteLine("BCAL {0:F3}, FCAL {1:F3}, UCAL {2:F3}; auto-off {3} min; lifespan {4}", c.BCAL, c.FCAL, c.UCAL, c.APOmin, c.Lifespan);

                device.GetTitrationVolume(out double volume);
                Console.WriteLine("Titration volume: {0:F3} ml", volume);
                device.Disconnect();
            }
        }
    }
}
