using System.Collections.Generic;
using System.IO;
using Gibbed.IO;

namespace ManageLegion.Source.Classes.Files
{
    /// <summary>
    /// The index of a DAT archive: a compact section with an item for every file and an extended
    /// section for the files whose offset or sizes the compact item cannot hold.
    /// </summary>
    public class Fat
    {
        public class Section<T>
        {
            // Items keep the order they were added in: file order, then appended ones.
            public Dictionary<ulong, T> Items = new Dictionary<ulong, T>();
        }

        public uint Magic;
        public uint Version;
        public uint Unknown1;
        public ulong Unknown2;
        public uint Unknown3;

        public Section<FatItemCompact> SectionCompact = new Section<FatItemCompact>();
        public Section<FatItem> SectionExtended = new Section<FatItem>();

        public void Deserialize(Stream input)
        {
            Magic = input.ReadValueU32();
            Version = input.ReadValueU32();
            Unknown1 = input.ReadValueU32();
            Unknown2 = input.ReadValueU64();
            Unknown3 = input.ReadValueU32();
            uint count = input.ReadValueU32();
            for (uint i = 0; i < count; i++)
            {
                FatItemCompact item = new FatItemCompact { FatOffset = input.Position };
                item.Id = input.ReadValueU64();
                item.SeekAndSize = input.ReadValueU64();
                item.PackAndType = input.ReadValueU32();
                SectionCompact.Items.Add(item.Id, item);
            }
            count = input.ReadValueU32();
            for (uint i = 0; i < count; i++)
            {
                FatItem item = new FatItem();
                item.Id = input.ReadValueU64();
                item.Offset = input.ReadValueU64();
                item.UncompressedSize = input.ReadValueU32();
                item.CompressedSize = input.ReadValueU32();
                item.CompressionScheme = (byte)input.ReadValueU32();
                SectionExtended.Items.Add(item.Id, item);
            }
        }

        public FatEntry GetEntry(ulong id)
        {
            if (!SectionCompact.Items.TryGetValue(id, out FatItemCompact itemCompact))
            {
                return null;
            }
            FatEntry entry = new FatEntry { Id = id, FatItemCompact = itemCompact };
            if (!itemCompact.IsCompact)
            {
                entry.FatItem = SectionExtended.Items[id];
            }
            return entry;
        }

        /// <summary>
        /// Writes the index back from position 0 and cuts the stream to its new end. The sections
        /// already hold the items that the id lists name: replaced items in their places, added
        /// ones after the rest, so writing every item in order puts each where the lists say.
        /// </summary>
        public void Reserialize(Stream output, ulong[] replacedCompact, ulong[] addedCompact, ulong[] replacedExtended, ulong[] addedExtended)
        {
            output.Seek(0L, SeekOrigin.Begin);
            output.WriteValueU32(Magic);
            output.WriteValueU32(Version);
            output.WriteValueU32(Unknown1);
            output.WriteValueU64(Unknown2);
            output.WriteValueU32(Unknown3);
            output.WriteValueU32((uint)SectionCompact.Items.Count);
            foreach (FatItemCompact item in SectionCompact.Items.Values)
            {
                item.FatOffset = output.Position;
                output.WriteValueU64(item.Id);
                output.WriteValueU64(item.SeekAndSize);
                output.WriteValueU32(item.PackAndType);
            }
            output.WriteValueU32((uint)SectionExtended.Items.Count);
            foreach (FatItem item in SectionExtended.Items.Values)
            {
                output.WriteValueU64(item.Id);
                output.WriteValueU64(item.Offset);
                output.WriteValueU32(item.UncompressedSize);
                output.WriteValueU32(item.CompressedSize);
                output.WriteValueU32(item.CompressionScheme);
            }
            output.WriteValueU32(0);
            output.SetLength(output.Position);
        }
    }
}
