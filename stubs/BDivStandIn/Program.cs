// Stand-in for the BDiv instrument: serves the port named by args[0] (default COM7) in the current
// folder; lines typed on the input act on the instrument.
using System;
using System.Threading;

namespace BRAND.StandIn
{
    internal static class Program
    {
        const string Usage = "dispense N | zero | menu ID VALUE | off | on";

        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "COM7";
            using BDivStandIn standIn = new(port);
            Console.WriteLine("BDiv stand-in on {0} -> {1}", port, standIn.SlaveName);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    switch (words[0])
                    {
                        case "dispense": standIn.Dispense(uint.Parse(words[1])); break;
                        case "zero": standIn.Zero(); break;
                        case "menu": standIn.Menu(int.Parse(words[1]), int.Parse(words[2])); break;
                        case "off": standIn.Off(); break;
                        case "on": standIn.On(); break;
                        default: Console.WriteLine(Usage); break;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
                {
                    Console.WriteLine(Usage);
                }
            }
            // Ende der Eingabe: weiter bedienen, bis der Prozess beendet wird.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
