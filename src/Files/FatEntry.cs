namespace ManageLegion.Source.Classes.Files
{
    /// <summary>
    /// A file of the archive: its compact item and, when that is not compact, its extended item.
    /// </summary>
    public class FatEntry
    {
        public ulong Id;
        public FatItemCompact FatItemCompact;
        public FatItem FatItem;

        public override string ToString()
        {
            if (FatItemCompact.IsCompact)
            {
                return string.Format("{0:X16} offset {1} size {2}/{3}", Id, FatItemCompact.Offset, FatItemCompact.CompressedSize, FatItemCompact.UncompressedSize);
            }
            return string.Format("{0:X16} offset {1} size {2}/{3}", Id, FatItem.Offset, FatItem.CompressedSize, FatItem.UncompressedSize);
        }
    }
}
