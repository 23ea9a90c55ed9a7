/*
 * Loads one mod from a zip archive and exposes it as a bindable object. Deserialize reads info.xml
 * into Info, Name and Category, hashes the archive into CRC, and reads an optional partial.xml
 * into Partial. It then lists the remaining entries as Files and copies images named 00.jpg to
 * 99.jpg into memory. GetFiles must run after Deserialize, because it reopens the archive and
 * fills each ModFile's Stream from the paths that Deserialize recorded. IsEnabled and IsValid
 * raise PropertyChanged only when their value actually changes, and IsEnabled also passes the mod
 * to OnSetEnabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;
using static ManageLegion.Source.Classes.Xml.XmlModInfo;
using ManageLegion.Source.Classes.Xml;
using ManageLegion.Source.App;
using System.Linq;
using System.Runtime.CompilerServices;
using CRC32 = Force.Crc32.Crc32Algorithm;

namespace ManageLegion.Source.Classes
{
    public class Mod : INotifyPropertyChanged
    {
        /// <summary>
        /// Location of the zip archive, reopened by both Deserialize and GetFiles, so the file must
        /// still exist when GetFiles is called.
        /// </summary>
        public readonly string Path;

        private bool m_IsEnabled;
        private string m_Name;
        private string m_Category;
        /// <summary>
        /// Stays 0 when info.xml is missing or has no Name, because Deserialize returns before
        /// hashing.
        /// </summary>
        private uint m_CRC32;

        public XmlModInfo.Info Info;
        public Partial Partial;

        readonly string InfoFile = "info.xml";
        readonly string PartialFile = "partial.xml";

        /// <summary>
        /// Each stream is a MemoryStream left positioned at its end after CopyTo, so a reader must
        /// seek to 0 before reading it.
        /// </summary>
        public Stream[] Images;
        public ModFile[] Files;

        public Uri Html;

        private bool m_IsValid = true;
        public List<Mod> Conflicts = new List<Mod>();


        /// <summary>
        /// Invoked by the IsEnabled setter after the new value is stored, so the callback already
        /// sees the updated state.
        /// </summary>
        public Action<Mod> OnSetEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return m_Name; }
        }

        public string Category
        {
            get { return m_Category; }
        }

        public uint CRC
        {
            get { return m_CRC32; }
        }

        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            set {
                if (value != m_IsEnabled)
                {
                    m_IsEnabled = value;
                    if (OnSetEnabled != null)
                    {
                        OnSetEnabled(this);
                    }
                    else
                    {
                        Utility.Log("OnSetEnabled not defined in " + m_Name);
                    }
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsValid
        {
            get
            {
                return m_IsValid;
            }
            set
            {
                if (value != m_IsValid)
                {
                    m_IsValid = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public Mod(string path)
        {
            this.Path = path;
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns early when info.xml is absent or has no Name, leaving Info, Files and Images
        /// null, so callers that read Files afterwards must allow for that.
        /// </summary>
        public void Deserialize()
        {
            using (ZipArchive zip = ZipFile.OpenRead(Path))
            {
                var infoPath = InfoFile;
                var partialPath = PartialFile;

                ZipArchiveEntry infoEntry = zip.GetEntry(infoPath);
                if (infoEntry == null)
                {
                    return;
                }

                Stream infoEntryStream = infoEntry.Open();

                XmlDocument infoDoc = new XmlDocument();
                infoDoc.Load(infoEntryStream);
                infoEntryStream.Dispose();

                // Reading through an XmlNodeReader over the already loaded document lets the entry
                // stream be disposed before deserialization starts.
                XmlSerializer serializer = new XmlSerializer(typeof(XmlModInfo.Info));
                using (var reader = new XmlNodeReader(infoDoc))
                {
                    XmlModInfo.Info info = (XmlModInfo.Info)serializer.Deserialize(reader);
                    if (info.Name == null)
                    {
                        return;
                    }
                    m_Name = info.Name;
                    // Only a null Category becomes "Uncategorized"; an empty string is kept as it
                    // is.
                    m_Category = info.Category == null ? "Uncategorized" : info.Category;
                    // Hashing happens only after the name check, so an archive without a usable
                    // Name is never read in full.
                    m_CRC32 = GetCRC32(zip);
                    Utility.Log(string.Format("{0} -> {1:X8}", info.Name, m_CRC32));
                    Info = info;
                }

                ZipArchiveEntry partialEntry = zip.GetEntry(partialPath);
                if (partialEntry != null)
                {
                    Stream partialEntryStream = partialEntry.Open();
                    Partial partial = new Partial();
                    partial.Deserialize(partialEntryStream);
                    partialEntryStream.Dispose();
                    Partial = partial;
                }

                List<ModFile> files = new List<ModFile>();
                // A mod whose info sets UseCombineMode to true has all its files combined.
                bool useCombine = string.Equals(Info.UseCombineMode, "true", StringComparison.OrdinalIgnoreCase);

                // Info is non-null here, because each path that leaves it unset has already
                // returned. Entries with an empty Name are directory entries and are skipped.
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        string entryPath = entry.FullName.ToLower();

                        // Both sides are lowercased, so entries such as "Info.xml" or
                        // "PARTIAL.XML" are also kept out of Files.
                        if (entryPath != infoPath.ToLower() && entryPath != partialPath.ToLower())
                        {
                            // Drops any jpg whose full path is six characters long, such as
                            // "03.jpg" at the archive root, which is the naming the image loop
                            // reads; "img/03.jpg" has length 10 and stays in Files.
                            if (!(entryPath.EndsWith(".jpg") && entryPath.Length == 6))
                            {
                                // FullName keeps its original case, so GetFiles can find the entry
                                // again with GetEntry.
                                files.Add(new ModFile(entry.FullName) { UseCombine = useCombine });
                            }
                        }
                    }
                }

                Files = files.ToArray();

                var images = new List<Stream>();
                // Probes each name from "00.jpg" to "99.jpg" in turn, so Images follows numeric
                // order and missing numbers are skipped.
                for (int i = 0; i < 100; i++)
                {
                    string aImageName = string.Format("{0:00}.jpg", i);
                    var aImageEntry = zip.GetEntry(aImageName);
                    if (aImageEntry != null)
                    {
                        var stream = aImageEntry.Open();
                        var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        stream.Dispose();
                        images.Add(ms);
                    }
                }
                if (images.Count > 0)
                {
                    Utility.Log("Images found");
                }
                Images = images.ToArray();
            }
        }

        /// <summary>
        /// Concatenates the decompressed bytes of every non-directory entry, including info.xml,
        /// partial.xml and the images, in archive entry order, then computes CRC-32 over them.
        /// Reordering entries changes the result even when the content is identical, and the whole
        /// archive is held in memory at once.
        /// </summary>
        private uint GetCRC32(ZipArchive archive)
        {
            List<byte> bytes = new List<byte>();

            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (!string.IsNullOrEmpty(entry.Name))
                {
                    var stream = entry.Open();
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    stream.Dispose();
                    byte[] array = ms.ToArray();
                    // Throws when the decompressed byte count differs from the size recorded in
                    // the archive, so no hash is computed over a short read.
                    if (array.Length != entry.Length)
                    {
                        throw new Exception("Byte count mismatch");
                    }
                    bytes.AddRange(array);
                }
            }

            return CRC32.Compute(bytes.ToArray());
        }

        /// <summary>
        /// Needs Files from a completed Deserialize. Entries whose Stream is already set are
        /// skipped, so a second call reads nothing new.
        /// </summary>
        public void GetFiles()
        {
            using (ZipArchive zip = ZipFile.OpenRead(Path))
            {
                for (var i = 0; i < Files.Length; i++)
                {
                    var modFile = Files[i];
                    if (modFile.Stream == null)
                    {
                        var file = zip.GetEntry(modFile.Path);
                        var stream = file.Open();
                        var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        stream.Dispose();
                        modFile.Stream = ms;
                    }
                }
            }
        }
    }
}
