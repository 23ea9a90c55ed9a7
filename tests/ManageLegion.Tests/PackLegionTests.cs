/*
 * Tests packing a mod into the game's archives, each inside a throwaway GameFolder: a test writes
 * FAT/DAT archives and a mod, calls Pack, then reads the FAT and the packed bytes back. The tests
 * cover appending mod files with a backup and restoring from it, refusing unusable offsets or
 * bases, merging an FCB with a compressed base taken from the "common" archive, and applying
 * partial XML edits. Child and Serialized build the FCB trees these tests compare byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ManageLegion.Source.Classes;
using ManageLegion.Source.Classes.Files;
using ManageLegion.Source.Classes.Values.Hashes;
using Xunit;
using static ManageLegion.Tests.GameFolder;

namespace ManageLegion.Tests
{
    public class PackLegionTests
    {
        private const string Info = "<Info><Name>Mod</Name></Info>";
        /// <summary>
        /// With UseCombineMode set, Pack merges a mod FCB with its base from "common" instead of
        /// replacing it, as the combine tests below rely on.
        /// </summary>
        private const string CombineInfo = "<Info><Name>Mod</Name><UseCombineMode>true</UseCombineMode></Info>";
        private const uint RootHash = 2836347852;

        /// <summary>
        /// Builds an FCB object whose key field holds the one-byte key; a field with hash 1 is
        /// added only when a value is given, so Child(1) and Child(1, 9) differ.
        /// </summary>
        private static FcbObject Child(byte key, params byte[] value)
        {
            FcbObject child = new FcbObject();
            child.Fields.Add(new KeyValuePair<uint, byte[]>(Fcb.KeyHash, new[] { key }));
            if (value.Length != 0)
            {
                child.Fields.Add(new KeyValuePair<uint, byte[]>(1, value));
            }
            return child;
        }

        /// <summary>
        /// Wraps the children under a root named RootHash and returns the full serialized FCB, so
        /// expected and packed files can be compared byte for byte.
        /// </summary>
        private static byte[] Serialized(params FcbObject[] children)
        {
            Fcb fcb = new Fcb { root = new FcbObject { NameHash = RootHash } };
            fcb.root.Children.AddRange(children);
            MemoryStream stream = new MemoryStream();
            fcb.Serialize(stream);
            return stream.ToArray();
        }

        [Fact]
        public void PackAppendsModFilesAndIndexesThemAsExtendedItems()
        {
            using (GameFolder game = new GameFolder())
            {
                ulong old = CRC64_WD2.Compute("data/old.xml");
                // The DAT is given a length of Over16GiB, so data appended by Pack must sit beyond
                // that offset.
                game.WriteArchive("patch", Over16GiB, (old, Bytes("old"), 0, 3), (0xA000000000000001, Bytes("other"), 0, 5));
                // Kept so the backup can be checked against the FAT exactly as it was before
                // packing.
                byte[] fatBefore = File.ReadAllBytes(Path.Combine(game.Data, "patch.fat"));
                // Paths given as a hex number, bare or under "__unknown/", are expected to be
                // packed under that number as the hash rather than the CRC64 of the path.
                Mod mod = game.WriteMod(Info, null, ("data/old.xml", Bytes("replaced")), ("data/new.xml", Bytes("added")),
                    ("0xA000000000000010", Bytes("hash")), ("__unknown/0xA000000000000011", Bytes("unknown hash")));

                game.Pack(mod);

                Fat fat = game.ReadFat();
                // Five items: the replaced old file, the untouched other file, and the three new
                // ones; replacing "data/old.xml" adds no second entry.
                Assert.Equal(5, fat.SectionCompact.Items.Count);
                Assert.Equal(Bytes("replaced"), game.ReadPacked(fat, old));
                Assert.Equal(Bytes("added"), game.ReadPacked(fat, CRC64_WD2.Compute("data/new.xml")));
                Assert.Equal(Bytes("hash"), game.ReadPacked(fat, 0xA000000000000010));
                Assert.Equal(Bytes("unknown hash"), game.ReadPacked(fat, 0xA000000000000011));
                FatItemCompact other = fat.SectionCompact.Items[0xA000000000000001];
                // The untouched item stays as written: offset 3, right after the three bytes of
                // "old", shifted left 30 with size 5 below it, and size 5 shifted left 2 in the
                // second word.
                Assert.Equal((3uL << 30 | 5, 5u << 2), (other.SeekAndSize, other.PackAndType));
                byte[] backup = File.ReadAllBytes(Path.Combine(game.Data, "patch.bak"));
                // The backup starts with the DAT's length before packing as a 64-bit number,
                // followed by the old FAT bytes.
                Assert.Equal((ulong)Over16GiB, BitConverter.ToUInt64(backup, 0));
                Assert.Equal(fatBefore, backup.Skip(8));
                Assert.EndsWith("Process finished successfully!", PackLegion.Reporter.LogStr);
            }
        }

        [Fact]
        public void RestorePutsBackTheArchiveAndDeletesTheBackup()
        {
            using (GameFolder game = new GameFolder())
            {
                game.WriteArchive("patch", Over16GiB, (CRC64_WD2.Compute("data/old.xml"), Bytes("old"), 0, 3));
                string fatPath = Path.Combine(game.Data, "patch.fat");
                string datPath = Path.Combine(game.Data, "patch.dat");
                byte[] fatBefore = File.ReadAllBytes(fatPath);
                game.Pack(game.WriteMod(Info, null, ("data/old.xml", Bytes("replaced")), ("data/new.xml", Bytes("added"))));

                // Restore returns how many archives it put back; with the backup now deleted, a
                // second call finds nothing and returns 0.
                Assert.Equal(1, PackLegion.Restore());

                Assert.Equal(fatBefore, File.ReadAllBytes(fatPath));
                // Packing only appends, so the old length and the stored bytes are the whole DAT.
                Assert.Equal(Over16GiB, new FileInfo(datPath).Length);
                using (FileStream dat = File.OpenRead(datPath))
                {
                    byte[] stored = new byte[3];
                    dat.Read(stored, 0, 3);
                    Assert.Equal(Bytes("old"), stored);
                }
                Assert.False(File.Exists(Path.Combine(game.Data, "patch.bak")));
                Assert.Equal(0, PackLegion.Restore());
            }
        }

        [Fact]
        public void PackRefusesAnOffsetThatACompactItemHolds()
        {
            using (GameFolder game = new GameFolder())
            {
                // A DAT of only 64 bytes means appended data would start at an offset small enough
                // for a compact item, and Pack is expected to throw rather than index it.
                game.WriteArchive("patch", 64);
                Mod mod = game.WriteMod(Info, null, ("data/new.xml", Bytes("added")));

                Assert.Throws<NotSupportedException>(() => game.Pack(mod));
            }
        }

        [Fact]
        public void PackCombinesAnFcbWithItsLZ4LWBaseFromCommon()
        {
            using (GameFolder game = new GameFolder())
            {
                byte[] plain = Serialized(Child(1), Child(2));
                // Hand-made LZ4LW: the size stored at the end, 2, then one sequence of 34 literals
                // (15 + 19) and a 10-byte match at offset 12, the first child's bytes before its
                // key standing again in the second child; its key stands at the end.
                List<byte> compressed = new List<byte> { 2, 0xF6, 19 };
                compressed.AddRange(plain.Take(34));
                compressed.AddRange(new byte[] { 12, 0 });
                compressed.AddRange(plain.Skip(44));
                game.WriteArchive("patch", Over16GiB);
                // The third tuple value 3 marks the item as this LZ4LW data, and plain.Length is
                // the size it must unpack to.
                game.WriteArchive("common", 0, (CRC64_WD2.Compute("generated/test.fcb"), compressed.ToArray(), 3, plain.Length));
                Mod mod = game.WriteMod(CombineInfo, null, ("generated/test.fcb", Serialized(Child(2, 9), Child(3))));

                game.Pack(mod);

                // Merging by key: the base's child 1 stays, child 2 is replaced by the mod's
                // version with value 9, and the new child 3 is added after them.
                byte[] expected = Serialized(Child(1), Child(2, 9), Child(3));
                Assert.Equal(expected, game.ReadPacked(game.ReadFat(), CRC64_WD2.Compute("generated/test.fcb")));
                // The merged file is also written to the output folder under the mods folder.
                Assert.Equal(expected, File.ReadAllBytes(Path.Combine(game.Mods, "output", "generated", "test.fcb")));
            }
        }

        [Fact]
        public void PackAppliesPartialEditsToTheBaseXml()
        {
            using (GameFolder game = new GameFolder())
            {
                // The base is stored uncompressed, 33 bytes long, as the exact length of this XML
                // string.
                game.WriteArchive("patch", Over16GiB, (CRC64_WD2.Compute("data/x.xml"), Bytes("<Root><A /><B /><C /><B /></Root>"), 0, 33));
                Mod mod = game.WriteMod(Info, "<Partial><File Path=\"data/x.xml\"><Add XPath=\"/Root\"><D /></Add>" +
                    "<Remove XPath=\"/Root/A\" /><Replace XPath=\"/Root/B\"><E /></Replace></File></Partial>");

                game.Pack(mod);

                XmlDocument packed = new XmlDocument();
                packed.Load(new MemoryStream(game.ReadPacked(game.ReadFat(), CRC64_WD2.Compute("data/x.xml"))));
                // Remove drops A, Replace turns both B elements into E, and Add appends D at the
                // end of Root, so A B C B becomes E C E D.
                Assert.Equal("<Root><E /><C /><E /><D /></Root>", packed.DocumentElement.OuterXml);
            }
        }

        [Fact]
        public void PackRefusesABaseItCannotRead()
        {
            using (GameFolder game = new GameFolder())
            {
                byte[] plain = Serialized(Child(1));
                game.WriteArchive("patch", Over16GiB);
                // The type value 1 is one Pack cannot unpack, so combining "a.fcb" must throw
                // InvalidDataException.
                game.WriteArchive("common", 0, (CRC64_WD2.Compute("a.fcb"), plain, 1, plain.Length));

                Assert.Throws<InvalidDataException>(() => game.Pack(game.WriteMod(CombineInfo, null, ("a.fcb", plain))));
                // "b.fcb" has no base in "common" at all, which is expected to fail with a message
                // starting "Could not combine entry".
                Exception missing = Assert.ThrowsAny<Exception>(() => game.Pack(game.WriteMod(CombineInfo, null, ("b.fcb", plain))));
                Assert.StartsWith("Could not combine entry", missing.Message);
            }
        }

        [Fact]
        public void FcbReadsPointersBackAsTheObjectsAndValuesTheyPointAt()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Fcb.Magic);
            writer.Write((ushort)3);
            writer.Write((ushort)0);
            writer.Write(2u);
            writer.Write(2u);
            writer.Write((byte)2);
            writer.Write(RootHash);
            writer.Write(new byte[] { 0, 0, 12, 0, 0, 0, 2 });
            writer.Write(Fcb.KeyHash);
            // The key's stored value, bytes 1 and 7, starts here; the pointer written below refers
            // back to it.
            long first = stream.Position;
            writer.Write(new byte[] { 1, 7 });
            writer.Write(1u);
            writer.Write((byte)0xFE);
            // The pointer holds the distance from the 0xFE marker back to those key bytes, so
            // field 1 reads back as value 7, the same as the key.
            writer.Write((uint)(stream.Position - 1 - first));
            // The root's second child is object 1, its first child, again.
            writer.Write((byte)0xFE);
            writer.Write(1u);

            Fcb fcb = default(Fcb);
            fcb.Deserialize(stream);
            MemoryStream written = new MemoryStream();
            fcb.Serialize(written);

            FcbObject child = Child(7, 7);
            child.NameHash = 12;
            // Reading resolves both pointers, so writing out again gives two full copies of the
            // child with key 7, value 7 and name hash 12, as if no pointers had been used.
            Assert.Equal(Serialized(child, child), written.ToArray());
        }
    }
}
