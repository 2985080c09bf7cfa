/*
 * Static helpers that parse decimal text with either separator and list the installed serial ports
 * in numeric order.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace BRAND
{
    public class BrandUtilities
    {
        public BrandUtilities()
        {
        }
        /// <summary>
        /// Swaps the separator to the current culture's before parsing: with ',' as the separator
        /// "25.05" becomes "25,05", elsewhere "25,05" becomes "25.05". Text that still doesn't
        /// parse, such as "" or "1,234.5" in a '.' culture, gives 0.0.
        /// </summary>
        public static double ToDouble(string x)
        {
            if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator.Equals(","))
                x = x.Replace('.', ',');
            else
                x = x.Replace(',', '.');
            double value;
            try
            {
                value = Convert.ToDouble(x);
            }
            catch (FormatException)
            {
                return 0.0;
            }
            return value;
        }
        /// <summary>
        /// Uses repeated selection: each pass finds the smallest COM number greater than the last
        /// one taken. So {"COM10","COM3","COM1"} comes back as COM1, COM3, COM10 rather than in
        /// text order. Names without a numeric suffix are skipped, a duplicate number appears once,
        /// and the result is trimmed to the ports taken.
        /// </summary>
        public static string[] GetInstalledPorts()
        {
            string[] portNames = SerialPort.GetPortNames();
            string[] sorted = new string[portNames.GetLength(0)];
            {
                int lastNumber = 0;     // Letzter COMxx
                int count = 0;     // Index 

                while (true)
                {
                    int bestIndex = 0;
                    int number;
                    // A pass that finds no number below this sentinel ends the loop, so ports
                    // numbered 100000 or more are never listed.
                    int bestNumber = 100000;
                    for (int i = 0; i < portNames.GetLength(0); i++)
                    {
                        if (portNames[i].StartsWith("COM"))
                        {
                            try
                            {
                                number = Convert.ToInt32(portNames[i].Substring(3));
                            }
                            catch
                            {
                                continue;
                            }
                            if (number > lastNumber && number < bestNumber)
                            {
                                bestNumber = number;
                                bestIndex = i;
                            }
                        }
                    }
                    if (bestNumber == 100000)   /* Keine COM xx mehr gefunden */
                        break;
                    lastNumber = bestNumber;
                    sorted[count++] = portNames[bestIndex];
                }
                if (sorted.GetLength(0) > count)
                    Array.Resize(ref sorted, count);
            }
            return sorted;
        }
    }
}
