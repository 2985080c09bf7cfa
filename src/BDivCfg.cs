/*
 * Holds the settings of one device and converts them to and from one semicolon-separated
 * configuration line. The line constructor starts from the defaults of the parameterless
 * constructor. It overwrites them only when the line has exactly 13 fields beginning with "BDiv"
 * and "1". WriteCfg emits the fields in that same order, so a line it writes parses back through
 * that constructor. NominalVolume and UserCalWeight derive a calibration weight from the type code
 * and the adjustment value.
 */
using System;
using System.Drawing;
using System.IO;

namespace BRAND
{
    public class BDivCfg
    {
        /// <summary>
        /// Handle is not part of the configuration line: WriteCfg leaves it out, the line
        /// constructor keeps IntPtr.Zero, and CompareTo ignores it. BrandConfig.IndexFromHandle
        /// searches by it.
        /// </summary>
        public nint Handle;
        public string Name;
        public Point Position;
        public string COMx;
        public string SerialNo;
        public string Type;
        public double AdjustmentValue;
        public string Directory;
        public string LogFileName;
        public string NextAdjustment;
        public uint Flags;

        public BDivCfg()
        {
            Handle = IntPtr.Zero;
            Name = "Titrette";
            Position = new(-1, -1);
            COMx = "none";
            SerialNo = "";
            Type = "";
            Directory = System.IO.Directory.GetCurrentDirectory();
            LogFileName = "Titrette.Ptk";
            NextAdjustment = "";
            Flags = 0x82fc;
            AdjustmentValue = 0.0;
        }
        /// <summary>
        /// The field order is
        /// BDiv;1;Name;COMx;SerialNo;Type;Adjustment;NextAdjustment;Flags;Directory;LogFileName;X;Y.
        /// Any other field count or prefix leaves every default in place. A ';' inside a text value
        /// changes the count, so that line is read as all defaults.
        /// </summary>
        public BDivCfg(string CfgLine) : this()
        {
            string[] fields;

            fields = CfgLine.Split(';');
            if (fields.Length == 13)
            {
                if (fields[0] == "BDiv" && fields[1] == "1")
                {
                    Name = fields[2];
                    COMx = fields[3];
                    SerialNo = fields[4];
                    Type = fields[5];
                    AdjustmentValue = BrandUtilities.ToDouble(fields[6]);
                    NextAdjustment = fields[7];
                    Flags = Convert.ToUInt32(fields[8]);
                    Directory = fields[9];
                    LogFileName = fields[10];
                    Position = new(Convert.ToInt32(fields[11]), Convert.ToInt32(fields[12]));
                }
            }
        }
        public BDivCfg(BDivCfg c)
        {
            Handle = c.Handle;
            Name = c.Name;
            Position = c.Position;
            COMx = c.COMx;
            SerialNo = c.SerialNo;
            Type = c.Type;
            AdjustmentValue = c.AdjustmentValue;
            NextAdjustment = c.NextAdjustment;
            Flags = c.Flags;
            Directory = c.Directory;
            LogFileName = c.LogFileName;
        }
        /// <summary>
        /// Compares every configuration field except Handle, and compares AdjustmentValue with
        /// exact double equality.
        /// </summary>
        public bool CompareTo(BDivCfg cfg)
        {
            if (cfg == null)
                return false;
            if (Name != cfg.Name)
                return false;
            if (Position.X != cfg.Position.X)
                return false;
            if (Position.Y != cfg.Position.Y)
                return false;
            if (COMx != cfg.COMx)
                return false;
            if (SerialNo != cfg.SerialNo)
                return false;
            if (Type != cfg.Type)
                return false;
            if (AdjustmentValue != cfg.AdjustmentValue)
                return false;
            if (NextAdjustment != cfg.NextAdjustment)
                return false;
            if (Flags != cfg.Flags)
                return false;
            if (Directory != cfg.Directory)
                return false;
            if (LogFileName != cfg.LogFileName)
                return false;

            return true;
        }
        public string WriteCfg()
        {
            System.Text.StringBuilder line = new("BDiv;1;");

            line.Append(Name);
            line.Append(';');
            line.Append(COMx);
            line.Append(';');
            line.Append(SerialNo);
            line.Append(';');
            line.Append(Type);
            line.Append(';');
            line.Append(AdjustmentValue.ToString("F3").Replace(',', '.'));
            line.Append(';');
            line.Append(NextAdjustment);
            line.Append(';');
            line.Append(Flags.ToString());
            line.Append(';');
            line.Append(Directory);
            line.Append(';');
            line.Append(LogFileName);
            line.Append(';');
            line.Append(Position.X.ToString());
            line.Append(';');
            line.Append(Position.Y.ToString());
            return line.ToString();
        }
        public BDivCfg ReadCfg(string cfg)
        {
            return new(cfg);
        }

        public string FullLogFile => Directory + "\\" + LogFileName;

        /// <summary>
        /// For example, Type "NV25" gives 25.0, while an unknown or empty type gives 0.0.
        /// </summary>
        public double NominalVolume
        {
            get
            {
                if (Type == "NV10") return 10.0;
                if (Type == "NV25") return 25.0;
                if (Type == "NV50") return 50.0;
                if (Type == "NV100") return 100.0;
                return 0.0;
            }
        }
        /// <summary>
        /// Example: Type "NV25" with AdjustmentValue 0.05 gives 25.05. An unknown type gives just
        /// the adjustment value.
        /// </summary>
        public double UserCalWeight => NominalVolume + AdjustmentValue;

        /// <summary>
        /// LoadConfiguration requires the first line of the file to equal this text exactly, and
        /// SaveConfiguration writes it first.
        /// </summary>
        public const string EvmHeader = "BRAND - Environment V1.00";
    }
}
