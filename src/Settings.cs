/*
 * Holds the application settings in the shape XmlSerializer reads and writes: a root Settings
 * element with Data, Packing and Interface sections. Each section is created with defaults, so
 * none is null after construction. The sections raise change notifications from their setters. The
 * validity flags are marked XmlIgnore, so they are not stored; the path setters recompute them
 * whenever the serializer or the interface assigns a path.
 */
namespace ManageLegion.Source.Classes
{
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class Settings {
        
        private DataSettings dataField = new DataSettings();
        
        private PackingSettings packingField = new PackingSettings();
        
        private InterfaceSettings interfaceField = new InterfaceSettings();
        
        public DataSettings Data
        {
            get => this.dataField;
            set => this.dataField = value;
        }

        public PackingSettings Packing
        {
            get => this.packingField;
            set => this.packingField = value;
        }

        public InterfaceSettings Interface
        {
            get => this.interfaceField;
            set => this.interfaceField = value;
        }
        
        [System.SerializableAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        public class DataSettings : ChangeablePropertyContainer {
            
            private string modsFolderPathField;

            private bool m_isModsFolderPathValid = false;

            /// <summary>
            /// Validity is checked against the disk only when the value changes, so a folder
            /// created or deleted later goes unnoticed until a new path is assigned. Null or empty
            /// paths are stored and marked invalid.
            /// </summary>
            public string ModsFolderPath
            {
                get => this.modsFolderPathField;
                set
                {
                    if (value != this.modsFolderPathField)
                    {
                        var isValid = true;
                        if (string.IsNullOrEmpty(value) || !System.IO.Directory.Exists(value))
                        {
                            isValid = false;
                        }
                        this.modsFolderPathField = value;
                        IsModsFolderPathValid = isValid;
                        NotifyPropertyChanged();
                    }
                }
            }

            [System.Xml.Serialization.XmlIgnore]
            public bool IsModsFolderPathValid 
            {
                get => this.m_isModsFolderPathValid;
                set
                {
                    if (value != m_isModsFolderPathValid)
                    {
                        m_isModsFolderPathValid = value;
                        NotifyPropertyChanged();
                    }
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        public class PackingSettings : ChangeablePropertyContainer {
            
            private string gameExecutableField;

            private bool m_isGameExecutablePathValid = false;

            public string GameExecutablePath
            {
                get => this.gameExecutableField;
                set
                {
                    // Null is ignored, so once a path is set it can be replaced but not cleared.
                    // An empty string is accepted and marked invalid; a path to an existing file
                    // is stored and marks the path valid.
                    if (value != this.gameExecutableField && value != null)
                    {
                        var isValid = true;
                        if (string.IsNullOrEmpty(value) || !System.IO.File.Exists(value))
                        {
                            isValid = false;
                        }
                        this.gameExecutableField = value;
                        this.IsGameExecutablePathValid = isValid;
                        NotifyPropertyChanged();
                    }
                }
            }

            /// <summary>
            /// A plain auto-property: setting it raises no change notification, and the same holds
            /// for AllowNSFW and Mods.
            /// </summary>
            public uint GameExecutableCRC { get; set; }

            [System.Xml.Serialization.XmlIgnore]
            public bool IsGameExecutablePathValid
            {
                get => m_isGameExecutablePathValid;
                set
                {
                    if (value != m_isGameExecutablePathValid)
                    {
                        m_isGameExecutablePathValid = value;
                        NotifyPropertyChanged();
                    }
                }
            }
        }

        [System.SerializableAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        public class InterfaceSettings : ChangeablePropertyContainer {

            private ManageLegion.Source.App.Theme m_Theme;

            public App.Theme Theme
            {
                get
                {
                    return m_Theme;
                }
                set
                {
                    // Equal values return early, so bindings are notified only when the theme
                    // really changes.
                    if (value == m_Theme)
                    {
                        return;
                    }
                    m_Theme = value;
                    NotifyPropertyChanged();
                }
            }

            public bool AllowNSFW { get; set; }

            /// <summary>
            /// Each uint is written as its own Mod element inside the Mods element.
            /// </summary>
            [System.Xml.Serialization.XmlArrayItemAttribute("Mod")]
            public uint[] Mods{ get; set; }
        }
    }
}
