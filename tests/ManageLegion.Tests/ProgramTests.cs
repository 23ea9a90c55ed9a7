/*
 * Tests reading a mod from its zip archive, saving and loading the settings file, and the
 * elapsed-time timer. The zip test writes its own archives to the temp folder and deletes them
 * afterwards; the settings test uses a GameFolder and removes the settings file it wrote. Crc32
 * recomputes the checksum a mod is expected to report.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using ManageLegion.Source.App;
using ManageLegion.Source.App.Config;
using ManageLegion.Source.Classes;
using Xunit;
using static ManageLegion.Tests.GameFolder;

namespace ManageLegion.Tests
{
    public class ProgramTests
    {
        // The CRC-32 of zip archives, bit by bit.
        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    // Each bit is shifted out from the low end, and the reversed polynomial is
                    // XORed in whenever the bit shifted out is 1.
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
                }
            }
            // The register starts at all ones and is inverted at the end, as the zip checksum
            // requires.
            return ~crc;
        }

        [Fact]
        public void ModReadsItsArchive()
        {
            string info = "<Info><Name>Mod</Name><Version>1.0</Version></Info>";
            string partial = "<Partial><File Path=\"data/x.xml\"><Add XPath=\"/Root\"><D /></Add>" +
                "<Remove XPath=\"/Root/A\" /><Replace XPath=\"/Root/B\"><E /></Replace></File></Partial>";
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            string withoutInfo = Path.ChangeExtension(path, "2.zip");
            // The images are written as 02 before 00, so their order in the archive differs from
            // their sorted order.
            WriteZip(path, ("info.xml", Bytes(info)), ("partial.xml", Bytes(partial)), ("data/file.xml", Bytes("<File />")),
                ("02.jpg", Bytes("02")), ("00.jpg", Bytes("00")));
            WriteZip(withoutInfo, ("data/file.xml", Bytes("<File />")));
            try
            {
                Mod mod = new Mod(path);
                mod.Deserialize();
                Mod invalid = new Mod(withoutInfo);
                invalid.Deserialize();

                Assert.Equal(("Mod", "Uncategorized"), (mod.Name, mod.Category));
                // The CRC covers every entry's bytes in archive order, so the images count as "02"
                // then "00" here.
                Assert.Equal(Crc32(Bytes(info + partial + "<File />0200")), mod.CRC);
                // Files lists only the mod's data: info.xml, partial.xml and the images are left
                // out.
                Assert.Equal(new[] { "data/file.xml" }, mod.Files.Select(f => f.Path));
                // Images come back sorted by name, 00 before 02, unlike their order in the
                // archive.
                Assert.Equal(new[] { "00", "02" }, mod.Images.Select(s => Encoding.UTF8.GetString(((MemoryStream)s).ToArray())));
                Partial.File file = Assert.Single(mod.Partial.Files);
                Assert.Equal(("data/x.xml", "D", "/Root/A", "E"),
                    (file.Path, file.AddElements.Single().Nodes[0].Name, file.RemoveElements.Single().XPath, file.ReplaceElements.Single().Node.Name));
                // An archive without info.xml still deserializes, but leaves Name null.
                Assert.Null(invalid.Name);
            }
            finally
            {
                File.Delete(path);
                File.Delete(withoutInfo);
            }
        }

        [Fact]
        public void SettingsComeBackFromTheirFile()
        {
            using (GameFolder game = new GameFolder())
            {
                Configuration.Settings.Interface.Theme = Theme.Dark;
                Configuration.Settings.Interface.AllowNSFW = true;
                Configuration.Settings.Interface.Mods = new uint[] { 1, 0xFFFFFFFF };
                Configuration.Save();
                // Fresh settings, so every value checked below must have come from the file on
                // disk.
                Configuration.Settings = new Settings();

                Configuration.Load();
                // Deleted at once so no settings file outlives this test.
                File.Delete(Configuration.FilePath);

                Settings settings = Configuration.Settings;
                Assert.Equal(game.Mods, settings.Data.ModsFolderPath);
                Assert.Equal(Path.Combine(game.Root, "game", "bin", "game.exe"), settings.Packing.GameExecutablePath);
                Assert.Equal((Theme.Dark, true), (settings.Interface.Theme, settings.Interface.AllowNSFW));
                // The largest uint survives the round trip alongside a small one.
                Assert.Equal(new uint[] { 1, 0xFFFFFFFF }, settings.Interface.Mods);
                Assert.True(settings.Data.IsModsFolderPathValid && settings.Packing.IsGameExecutablePathValid);
            }
        }

        [Fact]
        public void TimerShowsTheElapsedTimeOnceStopped()
        {
            Timer timer = new Timer();
            // PushFrame below runs the dispatcher until the end timer clears Continue, so the test
            // waits 1500 ms while dispatcher timers still fire.
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer end = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            end.Tick += (sender, e) =>
            {
                end.Stop();
                frame.Continue = false;
            };
            timer.Start();
            end.Start();
            Dispatcher.PushFrame(frame);
            timer.Stop();
            TimeSpan stopped = timer.ElapsedTimeSpan;
            // A second Stop must not change the elapsed time, which the last assertion checks.
            timer.Stop();

            Assert.True(stopped >= TimeSpan.FromMilliseconds(1500), stopped.ToString());
            Assert.Equal(stopped, timer.ElapsedTimeSpan);
        }
    }
}
