/*
 * Parses a partial.xml stream into per-file lists of XML edits. Each /Partial/File element with a
 * non-empty Path becomes a File. Its Add, Remove and Replace children, each needing a non-empty
 * XPath attribute, become edit records. Add keeps all child nodes, Replace keeps only the first
 * child, and Remove keeps just the XPath. The stored nodes still belong to the XmlDocument built
 * while parsing.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ManageLegion.Source.App;

namespace ManageLegion.Source.Classes
{
    public class Partial
    {
        public class File {
            public string Path;
            public List<Add> AddElements = new List<Add>();
            public List<Remove> RemoveElements = new List<Remove>();
            public List<Replace> ReplaceElements = new List<Replace>();

            public File() { }

            public File(string path) { Path = path; }
        }

        public class Add
        {
            public string XPath;
            /// <summary>
            /// The live ChildNodes list of the Add element, not a copy. These nodes belong to the
            /// parsed partial document, so inserting them into another XmlDocument needs
            /// ImportNode.
            /// </summary>
            public XmlNodeList Nodes;

            public Add() { }

            public Add(string xpath) { XPath = xpath; }
        }

        public class Remove
        {
            public string XPath;

            public Remove() { }

            public Remove(string xpath) { XPath = xpath; }
        }

        public class Replace
        {
            public string XPath;
            /// <summary>
            /// Only the first child of the Replace element; any later siblings are not kept.
            /// </summary>
            public XmlNode Node;

            public Replace() { }

            public Replace(string xpath) { XPath = xpath; }
        }

        public List<File> Files = new List<File>();

        public void Deserialize(Stream input)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(input);

            // The [@Path] predicate guarantees that the attribute exists, so GetNamedItem below
            // never returns null; an empty Path value is still skipped.
            XmlNodeList fileNodes = doc.SelectNodes("/Partial/File[@Path]");
            foreach(XmlNode fileNode in fileNodes)
            {
                XmlNode pathNode = fileNode.Attributes.GetNamedItem("Path");
                string path = pathNode.InnerText;
                if (!string.IsNullOrEmpty(path))
                {
                    Utility.Log("Partial file path: " + path);
                    File file = new File(path);

                    XmlNodeList addNodes = fileNode.SelectNodes("./Add[@XPath]");
                    foreach (XmlNode addNode in addNodes)
                    {
                        XmlNode xpathNode = addNode.Attributes.GetNamedItem("XPath");
                        string xpath = xpathNode.InnerText;
                        if (!string.IsNullOrEmpty(xpath))
                        {
                            // Add elements without children are dropped, whereas Remove elements
                            // are kept whatever their content.
                            if (addNode.ChildNodes.Count != 0)
                            {
                                Utility.Log("Add XPath: " + xpath);
                                Add add = new Add(xpath);
                                add.Nodes = addNode.ChildNodes;
                                file.AddElements.Add(add);
                            }
                        }
                    }

                    XmlNodeList removeNodes = fileNode.SelectNodes("./Remove[@XPath]");
                    foreach (XmlNode removeNode in removeNodes)
                    {
                        XmlNode xpathNode = removeNode.Attributes.GetNamedItem("XPath");
                        string xpath = xpathNode.InnerText;
                        if (!string.IsNullOrEmpty(xpath))
                        {
                            Utility.Log("Remove XPath: " + xpath);
                            Remove remove = new Remove(xpath);
                            file.RemoveElements.Add(remove);
                        }
                    }

                    XmlNodeList replaceNodes = fileNode.SelectNodes("./Replace[@XPath]");
                    foreach (XmlNode replaceNode in replaceNodes)
                    {
                        XmlNode xpathNode = replaceNode.Attributes.GetNamedItem("XPath");
                        string xpath = xpathNode.InnerText;
                        if (!string.IsNullOrEmpty(xpath))
                        {
                            if (replaceNode.ChildNodes.Count != 0)
                            {
                                Utility.Log("Remove XPath: " + xpath);
                                Replace replace = new Replace(xpath);
                                // FirstChild can be a comment or text node if one comes before the
                                // element; insignificant whitespace is not loaded by default, so
                                // it is not picked up here.
                                replace.Node = replaceNode.FirstChild;
                                file.ReplaceElements.Add(replace);
                            }
                        }
                    }

                    // A File is added even when none of its edits passed the checks, leaving all
                    // three lists empty.
                    Files.Add(file);
                }
            }
        }
    }
}
