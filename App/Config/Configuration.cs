/*
 * Keeps the program's settings in one replaceable static field and moves them to and from
 * Settings.xml beside the executable through one XmlSerializer. Load swaps in the file's contents,
 * or new defaults when there is no file, and Save overwrites the file with the field's current
 * object.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ManageLegion.Source.Classes;

namespace ManageLegion.Source.App.Config
{
    /// <summary>
    /// The program's one loaded Settings, kept in Settings.xml beside the executable.
    /// </summary>
    public static class Configuration
    {
        public static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");

        public static Settings Settings = new Settings();

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Settings));

        /// <summary>
        /// A missing file leaves the defaults.
        /// </summary>
        public static void Load()
        {
            if (!File.Exists(FilePath))
            {
                Settings = new Settings();
                return;
            }
            using (FileStream fileStream = File.OpenRead(FilePath))
            {
                // A file that does not parse makes Deserialize throw before this assignment, so
                // the earlier Settings stays in place.
                Settings = (Settings)Serializer.Deserialize(fileStream);
            }
        }

        public static void Save()
        {
            using (FileStream fileStream = File.Create(FilePath))
            {
                Serializer.Serialize(fileStream, Settings);
            }
        }
    }
}
