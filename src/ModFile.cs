using System.IO;

namespace ManageLegion.Source.Classes
{
    /// <summary>
    /// A file to pack: a mod archive's entry, whose Stream Mod.GetFiles loads, or a partial edit.
    /// </summary>
    public class ModFile
    {
        public string Path;
        public Stream Stream;
        public Partial.File Partial;
        public bool UseCombine;

        public ModFile(string path)
        {
            this.Path = path;
        }
    }
}
