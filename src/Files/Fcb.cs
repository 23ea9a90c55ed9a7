using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gibbed.IO;

namespace ManageLegion.Source.Classes.Files
{
    /// <summary>
    /// An object of an FCB file: its name hash, its fields as hash and value, and its children.
    /// </summary>
    public class FcbObject
    {
        public uint NameHash;
        public List<KeyValuePair<uint, byte[]>> Fields = new List<KeyValuePair<uint, byte[]>>();
        public List<FcbObject> Children = new List<FcbObject>();

        public byte[] GetField(uint hash)
        {
            return Fields.FirstOrDefault(f => f.Key == hash).Value;
        }
    }

    /// <summary>
    /// A binary object file: a tree of objects under one root.
    /// </summary>
    public struct Fcb
    {
        public const uint Magic = 0x4643626E;
        public const uint KeyHash = 0x389F6DA7;

        public FcbObject root;

        /// <summary>
        /// Reads from the start of the stream, whatever its position.
        /// </summary>
        public void Deserialize(Stream input)
        {
            input.Seek(0L, SeekOrigin.Begin);
            input.ReadValueU32();
            input.ReadValueU16();
            input.ReadValueU16();
            input.ReadValueU32();
            input.ReadValueU32();
            root = ReadObject(input, new List<FcbObject>());
        }

        private static uint ReadCount(Stream input, int first)
        {
            return first == 0xFF ? input.ReadValueU32() : (uint)first;
        }

        private static FcbObject ReadObject(Stream input, List<FcbObject> objects)
        {
            int first = input.ReadByte();
            // 0xFE in place of the child count points at an object read earlier, by its index.
            if (first == 0xFE)
            {
                return objects[(int)input.ReadValueU32()];
            }
            uint childCount = ReadCount(input, first);
            FcbObject fcbObject = new FcbObject();
            objects.Add(fcbObject);
            fcbObject.NameHash = input.ReadValueU32();
            uint fieldCount = ReadCount(input, input.ReadByte());
            for (uint i = 0; i < fieldCount; i++)
            {
                uint hash = input.ReadValueU32();
                fcbObject.Fields.Add(new KeyValuePair<uint, byte[]>(hash, ReadValue(input)));
            }
            for (uint i = 0; i < childCount; i++)
            {
                fcbObject.Children.Add(ReadObject(input, objects));
            }
            return fcbObject;
        }

        private static byte[] ReadValue(Stream input)
        {
            long position = input.Position;
            int first = input.ReadByte();
            // 0xFE in place of the value size points back, by distance, at an earlier value.
            if (first == 0xFE)
            {
                uint distance = input.ReadValueU32();
                long next = input.Position;
                input.Position = position - distance;
                byte[] earlier = ReadValue(input);
                input.Position = next;
                return earlier;
            }
            byte[] value = new byte[ReadCount(input, first)];
            if (input.Read(value, 0, value.Length) != value.Length)
            {
                throw new EndOfStreamException();
            }
            return value;
        }

        /// <summary>
        /// Writes every object and value in full.
        /// </summary>
        public void Serialize(Stream output)
        {
            uint objectCount = 0;
            uint valueCount = 0;
            Count(root, ref objectCount, ref valueCount);
            output.WriteValueU32(Magic);
            output.WriteValueU16(3);
            output.WriteValueU16(0);
            output.WriteValueU32(objectCount);
            output.WriteValueU32(valueCount);
            WriteObject(output, root);
        }

        private static void Count(FcbObject fcbObject, ref uint objectCount, ref uint valueCount)
        {
            objectCount += (uint)fcbObject.Children.Count;
            valueCount += (uint)fcbObject.Fields.Count;
            foreach (FcbObject child in fcbObject.Children)
            {
                Count(child, ref objectCount, ref valueCount);
            }
        }

        private static void WriteCount(Stream output, int count)
        {
            if (count < 0xFE)
            {
                output.WriteByte((byte)count);
                return;
            }
            output.WriteByte(0xFF);
            output.WriteValueU32((uint)count);
        }

        private static void WriteObject(Stream output, FcbObject fcbObject)
        {
            WriteCount(output, fcbObject.Children.Count);
            output.WriteValueU32(fcbObject.NameHash);
            WriteCount(output, fcbObject.Fields.Count);
            foreach (KeyValuePair<uint, byte[]> field in fcbObject.Fields)
            {
                output.WriteValueU32(field.Key);
                WriteCount(output, field.Value.Length);
                output.Write(field.Value, 0, field.Value.Length);
            }
            foreach (FcbObject child in fcbObject.Children)
            {
                WriteObject(output, child);
            }
        }

        /// <summary>
        /// Each child of the root whose key field equals that of a child of the mod's root is
        /// replaced by it in place; the mod's children that matched none are appended.
        /// </summary>
        public void Combine(Fcb mod)
        {
            int baseCount = root.Children.Count;
            foreach (FcbObject child in mod.root.Children)
            {
                byte[] key = child.GetField(KeyHash);
                int index = key == null ? -1 : root.Children.FindIndex(0, baseCount, c => c.GetField(KeyHash)?.SequenceEqual(key) == true);
                if (index >= 0)
                {
                    root.Children[index] = child;
                }
                else
                {
                    root.Children.Add(child);
                }
            }
        }
    }
}
