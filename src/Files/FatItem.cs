namespace ManageLegion.Source.Classes.Files
{
    /// <summary>
    /// A 28-byte item of the FAT's extended section.
    /// </summary>
    public class FatItem
    {
        public ulong Id;
        public ulong Offset;
        public uint UncompressedSize;
        public uint CompressedSize;
        public byte CompressionScheme;
    }
}
