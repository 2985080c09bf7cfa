/*
 * Keeps the list of device configurations read from a text file and writes it back. The file
 * starts with the EvmHeader line, then a line with the environment flags, then one BDivCfg line
 * per device. LoadConfiguration and SaveConfiguration read and write that layout, and
 * ReadDeviceNames rereads it from disk. AddDevice and the parameterless SaveConfiguration depend
 * on the device array and the stored path that LoadConfiguration sets. Failures caught here leave
 * their text in ErrorString.
 */
using System;
using System.IO;

namespace BRAND
{
    public class BrandConfig
    {
        /// <summary>
        /// These are the bits of m_EvmFlags, which is stored as the second line of the file.
        /// </summary>
        [Flags]
        public enum EvmFlags
        {
            OPEN_MINIMIZED = 1,
            EXPERT_MODUS = 2
        }
        private string m_PathAndName;
        public int m_EvmFlags;
        private string m_CfgError;
        private BDivCfg[] m_BDivCfgs;

        public BrandConfig()
        {
            m_PathAndName = null;
            m_EvmFlags = 0;
            m_CfgError = "Configuration empty";
            m_BDivCfgs = null;
        }
        /// <summary>
        /// Returns the index of the first entry with this handle, -1 if none matches, or -2 if no
        /// configuration has been loaded.
        /// </summary>
        public int IndexFromHandle(nint Handle)
        {
            if (m_BDivCfgs != null)
            {
                for (int index = 0; index < m_BDivCfgs.GetLength(0); index++)
                {
                    if (m_BDivCfgs[index].Handle == Handle)
                        return index;
                }
                return -1;
            }
            return -2;
        }
        public int DeviceCount => m_BDivCfgs == null ? 0 : m_BDivCfgs.GetLength(0);

        /// <summary>
        /// Returns the number of devices read. An invalid name returns 0 and leaves the device
        /// array as it was.
        /// </summary>
        public int LoadConfiguration(string PathAndName)
        {
            int count = 0;

            m_CfgError = null;
            m_PathAndName = null;
            m_EvmFlags = 0;
            try
            {
                FileInfo fileInfo = new(PathAndName);
                m_PathAndName = fileInfo.FullName;
            }
            catch (System.ArgumentNullException)
            {
                // ArgumentNullException is caught before ArgumentException, from which it derives.
                // So a null name gets this relative default path instead of the invalid-path
                // message.
                m_PathAndName = @".\Devices.Evm";
            }
            catch (System.ArgumentException)
            {
                m_CfgError = "Ungültiger Pfad- und/oder Dateiname.\nName: \"" + PathAndName + "\"";
                return 0;
            }
            catch
            {
                m_CfgError = "Unbekannter Fehler aufgetreten.";
                return 0;
            }
            // The new file holds only the header line, so reading it yields no devices and flags
            // 0.
            if (!File.Exists(m_PathAndName))        /* Configdatei wird angelegt falls nicht vorhanden */
            {
                FileInfo newFile = new(m_PathAndName);
                DirectoryInfo directory = newFile.Directory;
                if (!directory.Exists)
                    directory.Create();
                StreamWriter writer = new(m_PathAndName);
                writer.WriteLine(BDivCfg.EvmHeader);
                writer.Close();
            }
            if (File.Exists(m_PathAndName))
            {
                using StreamReader reader = new(m_PathAndName);
                string line = reader.ReadLine();
                if (line != BDivCfg.EvmHeader)
                {
                    m_CfgError = "Datei enthält keine Geräteumgebung: \"" + m_PathAndName + "\"";
                    m_PathAndName = null;
                }
                else
                {
                    // Convert.ToInt32 of a missing line (null) gives 0, and non-numeric text
                    // throws out of this method.
                    m_EvmFlags = Convert.ToInt32(reader.ReadLine());
                    // The array grows in steps of 5: after the fifth entry it becomes 10 slots,
                    // then 15. The final resize trims it to the count.
                    int size = 5;
                    m_BDivCfgs = new BDivCfg[size];
                    m_CfgError = null;
                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                        // Every remaining line adds an entry. A line not in the BDiv format gets
                        // the default values.
                        m_BDivCfgs[count] = new BDivCfg(line);
                        if (m_BDivCfgs[count] != null)
                            count++;
                        if (count >= size)
                        {
                            size += 5;
                            Array.Resize(ref m_BDivCfgs, size);
                        }
                    }
                }
                reader.Close();
            }
            // This also runs after a header mismatch, leaving an empty but non-null array, so
            // AddDevice still works.
            Array.Resize(ref m_BDivCfgs, count);
            return count;
        }
        /// <summary>
        /// Writes the layout LoadConfiguration reads: header, flags, then one WriteCfg line per
        /// device. Without Overwrite, an existing file is left untouched and false is returned. Any
        /// exception while writing sets the error text and returns false.
        /// </summary>
        public bool SaveConfiguration(string PathAndName, bool Overwrite)
        {
            if (File.Exists(PathAndName) && !Overwrite)
            {
                m_CfgError = "Datei existiert bereits";
                return false;
            }
            try
            {
                if (m_BDivCfgs == null)
                {
                    m_CfgError = "Konfiguration ist nicht definiert";
                    return false;
                }
                using StreamWriter writer = new(PathAndName, false);
                writer.WriteLine(BDivCfg.EvmHeader);
                writer.WriteLine(m_EvmFlags.ToString());
                for (int index = 0; index < m_BDivCfgs.Length; index++)
                {
                    string line = m_BDivCfgs[index].WriteCfg();
                    writer.WriteLine(line);
                }
                writer.Close();
                return true;
            }
            catch
            {
                m_CfgError = "Datei kann nicht geöffnet werden";
            }
            return false;
        }
        /// <summary>
        /// Overwrites the file last loaded. After a failed load the stored path is null, so the
        /// writer throws and the catch returns false.
        /// </summary>
        public bool SaveConfiguration()
        {
            return SaveConfiguration(m_PathAndName, true);
        }

        /// <summary>
        /// Appends by growing the array by one and stores the object as given. It fails only when
        /// no configuration has been loaded.
        /// </summary>
        public bool AddDevice(BDivCfg cfg)
        {
            if (m_BDivCfgs == null)
                return false;
            int count = m_BDivCfgs.Length;
            Array.Resize(ref m_BDivCfgs, count + 1);
            m_BDivCfgs[count] = cfg;
            return true;
        }
        /// <summary>
        /// Returns the stored object itself, so changing its fields changes what SaveConfiguration
        /// writes.
        /// </summary>
        public BDivCfg GetDevice(int idx)
        {
            if (m_BDivCfgs == null)
                return null;
            if (idx < 0 || idx >= m_BDivCfgs.Length)
                return null;
            return m_BDivCfgs[idx];
        }
        /// <summary>
        /// Shifts later entries down one slot and trims the last one. For example, removing index 0
        /// of three entries moves entries 1 and 2 to 0 and 1 and leaves length 2. Indexes of later
        /// devices change.
        /// </summary>
        public bool RemoveDevice(int idx)
        {
            if (m_BDivCfgs == null)
                return false;
            if (idx < 0 || idx >= m_BDivCfgs.Length)
                return false;
            int index = idx;
            for (; index < m_BDivCfgs.Length - 1; index++)
                m_BDivCfgs[index] = m_BDivCfgs[index + 1];
            Array.Resize(ref m_BDivCfgs, index);
            return true;
        }
        public bool UpdateDevice(int idx, BDivCfg newconfig)
        {
            if (m_BDivCfgs == null)
                return false;
            if (idx < 0 || idx >= m_BDivCfgs.Length)
                return false;
            m_BDivCfgs[idx] = newconfig;
            return true;
        }
        public string ErrorString => m_CfgError;

        public string ConfigFileFullName => m_PathAndName;
        public string ConfigFilePath => Path.GetDirectoryName(m_PathAndName);
        public string ConfigFileName => Path.GetFileName(m_PathAndName);

        /// <summary>
        /// Reads names from the file on disk, not from the loaded list. Only 13-field lines count,
        /// which skips the flags line. An empty DevType matches every such line; otherwise the
        /// first field must contain DevType. The header check uses Contains rather than equality. A
        /// null stored path makes the StreamReader throw.
        /// </summary>
        public string[] ReadDeviceNames(string DevType)
        {
            int count = 0;
            int size = 20;
            string[] names = new string[size];
            StreamReader reader = new(m_PathAndName);

            if (!reader.ReadLine().Contains(BDivCfg.EvmHeader))
            {
                reader.Close();
                return null;
            }
            while (!reader.EndOfStream)
            {
                string[] fields = reader.ReadLine().Split(';');
                if (fields.Length == 13)
                {
                    if (DevType.Length <= 0 || fields[0].Contains(DevType))
                    {
                        if (count >= size)
                        {
                            size += 5;
                            Array.Resize(ref names, size);
                        }
                        names[count++] = fields[2];
                    }
                }
            }
            reader.Close();
            Array.Resize(ref names, count);
            return names;
        }
    }

    [Flags]
    public enum CfgFlag : uint
    {
        CFG_DEC_POINT = 1,      /*!< Liest Faktor und Offset mit / ohne Dezimalpunkt */
        CFG_INITIALIZED = 2,    /*!< Wird von InitDialog eingelesen, wenn true, wird das Voreinstellungsdialog nicht mehr angezeigt. */
        CFG_KBUF_TYPE = 4,      /*!< Im FileDialog Gerätetype \p kbuf zurückgeben. */
        CFG_KBUF_GLP = 8,       /*!< Im FileDialog GLP Type \p kbuf zurückgeben. */
        CFG_KBUF_SERNO = 0x10,  /*!< Im FileDialog Seriennummer \p kbuf zurückgeben. */
        CFG_KBUF_UCAL = 0x20,   /*!< Im FileDialog UserCal \p kbuf zurückgeben. */
        CFG_KBUF_TIME = 0x40,   /*!< Im FileDialog Zeit \p kbuf zurückgeben. */
        CFG_KBUF_DATE = 0x80,   /*!< Im FileDialog Datum \p kbuf zurückgeben. */
        CFG_CONNECT_DEV = 0x100,/*!< Im FileDialog mit Device verbinden. */
        CFG_FILE_DIALOG = 0x200, /*!< Wird ein gültiger File ausgewählt, wird das "Dateiname" REadOnly gesetzt, false, es werden alle Edits enabled. */
        CFG_KBUF_ONLINE = 0x400,       /*!< Im FileDialog Onlinestatus \p kbuf zurückgeben. */
        CFG_ALARM_ON = 0x800, /*!< 1 Wenn das Erinnerungsfenster nummehr Stunden reaktiviert wird */
        CFG_LV_CLEARED = 0x1000, /*!< Wurde die ListView zurückgesetzt ? 1/0 */
        CFG_TOOLTIP_OFF = 0x2000,   /*!< Wenn der Mauszeiger über das Gerätefeld gestellt wird, kein Tooltip mit Info einblenden */
        CFG_TOPMOST = 0x4000,           /*!< Fenster immer im Vordergrund */
        CFG_AUTO_OPEN = 0x8000, /*!< Geräte werden nach dem Start direkt geöffnet, unabhängig CFG_CONNECT_DEV */
        /// <summary>
        /// This is the mask for the column separator: compare the masked bits with one value below,
        /// e.g. (flags &amp; CFG_COL_INDEX) == CFG_COL_SEMI. CFG_COL_TAB is 0, so
        /// HasFlag(CFG_COL_TAB) is always true.
        /// </summary>
        CFG_COL_INDEX = 0x70000, /*!< Trennzeichen und Zeilenschaltung */
        CFG_COL_TAB = 0,             /*!< Spalten im  Textexport beginnen mit einer Tabulation */
        CFG_COL_SEMI = 0x10000,  /*!< Spalten im  Textexport beginnen mit einem Semikolon */
        CFG_COL_SPACE = 0x20000, /*!< Spalten im  Textexport beginnen mit einem Leerschritt */
        /// <summary>
        /// This is the mask for the line ending, used the same way as CFG_COL_INDEX; CFG_LINE_R_N
        /// is 0.
        /// </summary>
        CFG_LINE_INDEX = 0x700000, /*!< Zeilenindex */
        CFG_LINE_R_N = 0,           /*!< 0x00: CR NL */
        CFG_LINE_R = 0x100000,         /*!< 0x10: CR   */
        CFG_LINE_N = 0x200000,         /*!< 0x20:    NL */
        CFG_LINE_N_R = 0x300000        /*!< 0x30: NL CR */
    }
}
