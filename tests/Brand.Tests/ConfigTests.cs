/*
 * Tests the environment-file configuration: loading, editing, saving and reloading a file with two
 * device lines, the errors a load or save reports, and parsing and writing one device line. It
 * also tests number parsing under two cultures, and FiFoBuffer order and bounds. Each test
 * instance works in a new temporary folder that Dispose deletes with its contents. The assembly
 * attribute turns off parallel runs for all test classes, so a test that changes the current
 * culture or redirects the console never overlaps another.
 */
using System;
using System.Globalization;
using System.IO;
using BRAND;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAND.Tests
{
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// Semicolon-separated entries. The test reads the third field as the name, the fourth as
        /// the port, the sixth as the type, the seventh as the adjustment value, the ninth as the
        /// flags and the last as Position.Y. Line2 leaves the eighth field empty and has -1 in both
        /// last fields.
        /// </summary>
        const string Line1 = "BDiv;1;Titrette 1;COM7;0123456789;NV25;-0.120;2027-06;33532;/tmp/logs;T1.Ptk;10;20";
        const string Line2 = "BDiv;1;Titrette 2;COM8;9876543210;NV50;0.045;;33530;/tmp/logs;T2.Ptk;-1;-1";
        /// <summary>
        /// Each test gets its own folder, because xUnit builds a new class instance for every test.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "brand-cfg-" + Guid.NewGuid().ToString("N"));

        public ConfigTests()
        {
            Directory.CreateDirectory(m_Dir);
        }
        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }
        string WriteFile(string name, params string[] lines)
        {
            string path = Path.Combine(m_Dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void EnvironmentFileIsLoadedEditedSavedAndReadBack()
        {
            // The header line is followed by "3", which the load keeps as m_EvmFlags.
            // LoadConfiguration returns the number of device entries read, here 2.
            string path = WriteFile("Devices.Evm", BDivCfg.EvmHeader, "3", Line1, Line2);
            BrandConfig config = new();
            Assert.Equal(2, config.LoadConfiguration(path));
            Assert.Equal(2, config.DeviceCount);
            Assert.Equal(3, config.m_EvmFlags);
            Assert.Null(config.ErrorString);
            BDivCfg first = config.GetDevice(0);
            Assert.Equal("Titrette 1", first.Name);
            Assert.Equal("COM7", first.COMx);
            Assert.Equal("NV25", first.Type);
            Assert.Equal(-0.120, first.AdjustmentValue, 3);
            Assert.Equal(33532u, first.Flags);
            Assert.Equal(20, first.Position.Y);
            Assert.Equal("COM8", config.GetDevice(1).COMx);

            // Adding Titrette 3, replacing entry 0 with a copy on COM9 and removing entry 1 leaves
            // two entries, in the order the reload below checks.
            Assert.True(config.AddDevice(new BDivCfg(Line1.Replace("Titrette 1", "Titrette 3"))));
            BDivCfg changed = new(first) { COMx = "COM9" };
            Assert.True(config.UpdateDevice(0, changed));
            Assert.True(config.RemoveDevice(1));
            Assert.Equal(2, config.DeviceCount);
            Assert.True(config.SaveConfiguration());

            BrandConfig reloaded = new();
            Assert.Equal(2, reloaded.LoadConfiguration(path));
            Assert.Equal(3, reloaded.m_EvmFlags);
            // CompareTo returns a bool here, true when every field of the two entries matches.
            Assert.True(reloaded.GetDevice(0).CompareTo(changed));
            Assert.Equal("Titrette 3", reloaded.GetDevice(1).Name);
            Assert.Equal(new[] { "Titrette 1", "Titrette 3" }, reloaded.ReadDeviceNames("BDiv"));
            // With these entries, an empty type string lists the same names as "BDiv".
            Assert.Equal(new[] { "Titrette 1", "Titrette 3" }, reloaded.ReadDeviceNames(""));
        }

        [Fact]
        public void EnvironmentFileErrorsAreReported()
        {
            string foreign = WriteFile("Foreign.Evm", "something else", "0", Line1);
            BrandConfig config = new();
            // A first line other than BDivCfg.EvmHeader makes the load return 0, keep no devices,
            // and name the file in ErrorString.
            Assert.Equal(0, config.LoadConfiguration(foreign));
            Assert.Equal(0, config.DeviceCount);
            Assert.Contains(foreign, config.ErrorString);

            string missing = Path.Combine(m_Dir, "sub", "New.Evm");
            // A path in a folder that does not exist yet still returns 0, but the file is created
            // with the header line. The save that must not overwrite then fails with "Datei
            // existiert bereits".
            Assert.Equal(0, config.LoadConfiguration(missing));
            Assert.Equal(BDivCfg.EvmHeader, File.ReadAllLines(missing)[0]);
            Assert.False(config.SaveConfiguration(missing, false));
            Assert.Equal("Datei existiert bereits", config.ErrorString);

            // A configuration that has loaded nothing does not save, even with true as the second
            // argument, and no file appears.
            Assert.False(new BrandConfig().SaveConfiguration(Path.Combine(m_Dir, "Unloaded.Evm"), true));
            Assert.False(File.Exists(Path.Combine(m_Dir, "Unloaded.Evm")));

            // A NUL character in the path makes the load return 0, and ErrorString contains the
            // path.
            string invalid = "bad\0name.Evm";
            Assert.Equal(0, config.LoadConfiguration(invalid));
            Assert.Contains(invalid, config.ErrorString);
        }

        [Fact]
        public void DeviceEntryIsParsedWrittenAndCompared()
        {
            BDivCfg cfg = new(Line1);
            // Writing the parsed entry reproduces the line exactly, including -0.120 with its
            // three decimals.
            Assert.Equal(Line1, cfg.WriteCfg());
            // The expected 24.88 equals 25 plus Line1's adjustment value of -0.120.
            Assert.Equal(24.88, cfg.UserCalWeight, 3);
            BDivCfg copy = new(Line1);
            Assert.True(cfg.CompareTo(copy));
            copy.LogFileName = "Other.Ptk";
            Assert.False(cfg.CompareTo(copy));

            // A line with only four fields compares equal to a default entry, and its name is
            // expected as "Titrette", not "Titrette 1".
            BDivCfg shortLine = new("BDiv;1;Titrette 1;COM7");
            Assert.True(shortLine.CompareTo(new BDivCfg()));
            Assert.Equal("Titrette", shortLine.Name);
        }

        [Theory]
        [InlineData("de-DE")]
        [InlineData("en-US")]
        public void ToDoubleAcceptsPointAndComma(string culture)
        {
            // The culture is restored in finally so that a failed assertion does not leave de-DE
            // or en-US for later tests.
            CultureInfo saved = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo(culture);
                Assert.Equal(1.5, BrandUtilities.ToDouble("1.5"));
                Assert.Equal(1.5, BrandUtilities.ToDouble("1,5"));
                // Text that is not a number gives 0 instead of an exception.
                Assert.Equal(0.0, BrandUtilities.ToDouble("keine Zahl"));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void FiFoKeepsOrderAcrossTheWrapAndThrowsAtItsBounds()
        {
            // Capacity 4. After reading two of three bytes and writing three more, the buffer
            // holds 3,4,5,6 across the end of its storage, and a fifth byte throws.
            FiFoBuffer fifo = new(4);
            Assert.ThrowsAny<Exception>(() => fifo.FiFoRead());
            fifo.FiFoWrite(new byte[] { 1, 2, 3 }, 3);
            Assert.Equal(1, fifo.FiFoRead());
            Assert.Equal(2, fifo.FiFoRead());
            fifo.FiFoWrite(new byte[] { 4, 5, 6 }, 3);
            Assert.ThrowsAny<Exception>(() => fifo.FiFoWrite(7));
            Assert.Equal(4, fifo.FiFoCount);
            Assert.Equal(new byte[] { 3, 4, 5, 6 }, new[] { fifo.FiFoRead(), fifo.FiFoRead(), fifo.FiFoRead(), fifo.FiFoRead() });
            Assert.ThrowsAny<Exception>(() => fifo.FiFoRead());

            // After FiFoFlush(6), the buffer that held four bytes takes six.
            fifo.FiFoFlush(6);
            fifo.FiFoWrite(new byte[] { 1, 2, 3, 4, 5, 6 }, 6);
            Assert.Equal(6, fifo.FiFoCount);
        }
    }
}
