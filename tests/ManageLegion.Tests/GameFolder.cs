/*
 * Builds a test game layout in a fresh temp folder: an empty executable, a data folder with an
 * empty common archive, and a mods folder. It then points a new static Settings at them. Helpers
 * write .dat/.fat pairs and mod zips, run PackLegion.Pack synchronously, and read patch.fat and
 * its packed bytes back for assertions. The assembly attribute runs the tests one at a time
 * because that Settings object is shared static state, and Dispose deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using ManageLegion.Source.App.Config;
using ManageLegion.Source.Classes;
using ManageLegion.Source.Classes.Files;
using Xunit;

// PackLegion and the loaded settings are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManageLegion.Tests
{
    /// <summary>
    /// A game folder with patch and common archives and a mods folder, in a new temp folder that
    /// the loaded settings point at.
    /// </summary>
    public sealed class GameFolder : IDisposable
    {
        /// <summary>
        /// Offsets above a compact item's 30 size bits have 34 bits, so they reach only 16 GiB
        /// minus 1; data at or past this value needs an extended item, which ReadPacked checks.
        /// </summary>
        public const long Over16GiB = (16L << 30) + 64;

        public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public string Data => Path.Combine(Root, "game", "data_win64");

        public string Mods => Path.Combine(Root, "mods");

        public GameFolder()
        {
            Directory.CreateDirectory(Path.Combine(Root, "game", "bin"));
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Mods);
            File.WriteAllBytes(Path.Combine(Root, "game", "bin", "game.exe"), new byte[0]);
            WriteArchive("common", 0);
            Configuration.Settings = new Settings();
            Configuration.Settings.Packing.GameExecutablePath = Path.Combine(Root, "game", "bin", "game.exe");
            Configuration.Settings.Data.ModsFolderPath = Mods;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// Writes name.dat with the files one after another from offset 0, and name.fat with a
        /// compact item for each, as ../shared/formats.md lays them out.
        /// </summary>
        public void WriteArchive(string name, long datLength, params (ulong Id, byte[] Data, byte Scheme, int Size)[] files)
        {
            using (FileStream dat = File.Create(Path.Combine(Data, name + ".dat")))
            using (BinaryWriter fat = new BinaryWriter(File.Create(Path.Combine(Data, name + ".fat"))))
            {
                // Header fields are written in the order Fat.Deserialize reads them: magic,
                // version, then the three unknown fields.
                fat.Write(0x46415435u);
                fat.Write(9u);
                fat.Write(1u);
                fat.Write(2uL);
                fat.Write(3u);
                fat.Write(files.Length);
                foreach (var file in files)
                {
                    fat.Write(file.Id);
                    // Offset above bit 30 and data length below it: a 4-byte file at dat position
                    // 10 gives 10 << 30 | 4.
                    fat.Write((ulong)dat.Position << 30 | (uint)file.Data.Length);
                    // Declared uncompressed size above the two scheme bits: size 8 with scheme 3
                    // gives 35.
                    fat.Write((uint)file.Size << 2 | file.Scheme);
                    dat.Write(file.Data, 0, file.Data.Length);
                }
                // Eight zero bytes: an extended count of 0 and the closing zero word that
                // Fat.Reserialize also writes.
                fat.Write(0uL);
                // Grows the dat to datLength when that exceeds what was written, never shrinks it,
                // so a length such as Over16GiB needs no bytes written in between.
                dat.SetLength(Math.Max(dat.Length, datLength));
            }
        }

        public static void WriteZip(string path, params (string Name, byte[] Data)[] entries)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (Stream stream = zip.CreateEntry(entry.Name).Open())
                    {
                        stream.Write(entry.Data, 0, entry.Data.Length);
                    }
                }
            }
        }

        public Mod WriteMod(string info, string partial, params (string Name, byte[] Data)[] files)
        {
            string path = Path.Combine(Mods, Guid.NewGuid().ToString("N") + ".zip");
            var entries = new List<(string, byte[])> { ("info.xml", Bytes(info)) };
            if (partial != null)
            {
                entries.Add(("partial.xml", Bytes(partial)));
            }
            entries.AddRange(files);
            WriteZip(path, entries.ToArray());
            Mod mod = new Mod(path);
            // Unlike the window's ListMods, IsValid and IsEnabled are not set here.
            mod.Deserialize();
            return mod;
        }

        /// <summary>
        /// Packs as the window does, on a BackgroundWorker that reports progress.
        /// </summary>
        public void Pack(params Mod[] mods)
        {
            // Pack runs on the calling thread, not on the worker; WorkerReportsProgress is set
            // because ReportProgress throws on a worker without it.
            PackLegion.Pack(mods, new BackgroundWorker { WorkerReportsProgress = true }, new DoWorkEventArgs(null));
        }

        public Fat ReadFat()
        {
            Fat fat = new Fat();
            using (FileStream stream = File.OpenRead(Path.Combine(Data, "patch.fat")))
            {
                fat.Deserialize(stream);
            }
            return fat;
        }

        /// <summary>
        /// The bytes that the file's extended item points at in patch.dat.
        /// </summary>
        public byte[] ReadPacked(Fat fat, ulong id)
        {
            // An id missing from patch.fat, or one with only a compact item, throws here and fails
            // the test.
            FatItem item = fat.GetEntry(id).FatItem;
            Assert.True(item.Offset >= Over16GiB);
            Assert.Equal(item.CompressedSize, item.UncompressedSize);
            byte[] data = new byte[item.CompressedSize];
            using (FileStream stream = File.OpenRead(Path.Combine(Data, "patch.dat")))
            {
                stream.Seek((long)item.Offset, SeekOrigin.Begin);
                stream.Read(data, 0, data.Length);
            }
            return data;
        }
    }
}
