namespace ManageLegion.Source.Classes.Files
{
    /// <summary>
    /// A 20-byte item of the FAT's compact section. When SeekAndSize is all ones the item is not
    /// compact, and PackAndType is the slot of its extended item.
    /// </summary>
    public class FatItemCompact
    {
        public ulong Id;
        public ulong SeekAndSize;
        public uint PackAndType;
        public long FatOffset;

        public bool IsCompact
        {
            get { return SeekAndSize != ulong.MaxValue; }
        }

        public ulong Offset
        {
            get { return SeekAndSize >> 30; }
        }

        public uint CompressedSize
        {
            get { return (uint)(SeekAndSize & 0x3FFFFFFF); }
        }

        public uint UncompressedSize
        {
            get { return PackAndType >> 2; }
        }

        public byte CompressionScheme
        {
            get { return (byte)(PackAndType & 3); }
        }

        public FatItemCompact() { }

        public FatItemCompact(ulong id, uint offset, uint uncompressedSize, uint compressedSize, byte scheme)
        {
            Id = id;
            SeekAndSize = (ulong)offset << 30 | (compressedSize & 0x3FFFFFFFu);
            PackAndType = uncompressedSize << 2 | (scheme & 3u);
        }
    }
}
