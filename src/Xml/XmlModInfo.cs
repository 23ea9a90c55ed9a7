/*
 * Defines the shape of a mod's info XML for XmlSerializer. Info is the root element, with one
 * child element per property named after it, and Author holds an InfoAuthor element. The
 * properties only read and write their backing fields, so no value is checked here.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ManageLegion.Source.Classes.Xml
{
    public class XmlModInfo
    {
        /// <summary>
        /// XmlRoot with an empty namespace and IsNullable false makes Info the document element,
        /// expected without a namespace. AnonymousType keeps the type from being emitted as a named
        /// schema type.
        /// </summary>
        [Serializable]
        [DesignerCategory("code")]
        [XmlType(AnonymousType = true)]
        [XmlRoot(Namespace = "", IsNullable = false)]
        public class Info
        {
            private string nameField;
            private string descriptionField;
            private string[] featuresField;
            private string versionField;
            private string categoryField;
            private InfoAuthor authorField;
            private bool isNSFWField;
            private string useCombineModeField;

            public string Name
            {
                get
                {
                    return nameField;
                }
                set
                {
                    nameField = value;
                }
            }

            public string Description
            {
                get
                {
                    return descriptionField;
                }
                set
                {
                    descriptionField = value;
                }
            }

            /// <summary>
            /// Features is written as a Features element that wraps one Feature element per string.
            /// Because IsNullable is false, null entries are left out rather than written as nil
            /// elements.
            /// </summary>
            [XmlArrayItem("Feature", IsNullable = false)]
            public string[] Features
            {
                get
                {
                    return featuresField;
                }
                set
                {
                    featuresField = value;
                }
            }
            
            public string Version
            {
                get
                {
                    return versionField;
                }
                set
                {
                    versionField = value;
                }
            }

            public string Category
            {
                get
                {
                    return categoryField;
                }
                set
                {
                    categoryField = value;
                }
            }

            public InfoAuthor Author
            {
                get
                {
                    return authorField;
                }
                set
                {
                    authorField = value;
                }
            }

            /// <summary>
            /// IsNSFW is a bool, so the element text must be true, false, 1 or 0 for
            /// deserialization to succeed; a missing element leaves it false.
            /// </summary>
            public bool IsNSFW
            {
                get
                {
                    return isNSFWField;
                }
                set
                {
                    isNSFWField = value;
                }
            }

            /// <summary>
            /// UseCombineMode is kept as free text rather than a bool or enum, so any value in the
            /// file deserializes.
            /// </summary>
            public string UseCombineMode
            {
                get
                {
                    return useCombineModeField;
                }
                set
                {
                    useCombineModeField = value;
                }
            }
        }

        /// <summary>
        /// InfoAuthor has no XmlRoot, so it appears only nested as the Author element of Info.
        /// </summary>
        [Serializable]
        [DesignerCategory("code")]
        [XmlType(AnonymousType = true)]
        public class InfoAuthor
        {
            private string nameField;
            /// <summary>
            /// Discord is a ushort, so its element text must be a whole number from 0 to 65535, or
            /// deserialization fails.
            /// </summary>
            private ushort discordField;
            private string youTubeField;
            private string emailField;

            public string Name
            {
                get
                {
                    return nameField;
                }
                set
                {
                    nameField = value;
                }
            }

            public ushort Discord
            {
                get
                {
                    return discordField;
                }
                set
                {
                    discordField = value;
                }
            }

            public string YouTube
            {
                get
                {
                    return youTubeField;
                }
                set
                {
                    youTubeField = value;
                }
            }

            public string Email
            {
                get
                {
                    return emailField;
                }
                set
                {
                    emailField = value;
                }
            }
        }
    }
}
