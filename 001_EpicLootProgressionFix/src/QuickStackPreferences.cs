/*
 * Reads Quick Stack's saved favourite slots, favourite item names and trash item names from
 * BinaryFormatter data without using BinaryFormatter. Read(Stream) asks Records for three
 * serialized lists in a fixed order: slots, then favourites, then trash. Each list is a complete
 * serialized stream with its own header and end record, and Read checks that nothing follows the
 * last one. Records walks each stream's records into nodes, arrays, strings and ints, registering
 * objects by id so the list can be resolved once its end record is reached. Limits on size, depth,
 * entry count and member count bound the work for any input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// All fields default to empty arrays, so a missing or empty file yields preferences with
    /// nothing in them.
    /// </summary>
    internal sealed class QuickStackPreferences
    {
        /// <summary>
        /// Each entry is a two-element array of column then row, both zero or more.
        /// </summary>
        internal int[][] Slots = Array.Empty<int[]>();
        internal string[] Favorites = Array.Empty<string>();
        internal string[] Trash = Array.Empty<string>();

        /// <summary>
        /// A missing file or directory gives empty preferences; other IO errors and all decoding
        /// errors reach the caller.
        /// </summary>
        internal static QuickStackPreferences Read(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return Read(stream);
                }
            }
            catch (FileNotFoundException) { return new QuickStackPreferences(); }
            catch (DirectoryNotFoundException) { return new QuickStackPreferences(); }
        }

        internal static QuickStackPreferences Read(Stream stream)
        {
            // Read needs a seekable stream, since it uses Length here and Position at the end.
            if (stream.Length == 0) { return new QuickStackPreferences(); }
            if (stream.Length > 16 * 1024 * 1024)
            {
                throw new InvalidDataException("Invalid Quick Stack preference file size.");
            }

            var reader = new Records(stream);
            // The prefix match accepts only a List of Int32 tuples. For example, an element with
            // m_Item1 = 3 and m_Item2 = 1 becomes {3, 1}, while a null element, another type or a
            // negative value rejects the whole file.
            var slots = reader.Collection("System.Collections.Generic.List`1[[System.Tuple`2[[System.Int32,")
                .Select(value =>
                {
                    if (!(value is Node node) || !node.Name.StartsWith("System.Tuple`2[[System.Int32,", StringComparison.Ordinal)
                        || !node.Values.TryGetValue("m_Item1", out var x) || !(x is int column) || column < 0
                        || !node.Values.TryGetValue("m_Item2", out var y) || !(y is int row) || row < 0)
                    {
                        throw new InvalidDataException("Invalid Quick Stack favorite slot.");
                    }

                    return new[] { column, row };
                })
                .ToArray();
            string[] Names()
            {
                var values = reader.Collection("System.Collections.Generic.List`1[[System.String,");
                if (values.Any(value => !(value is string)))
                {
                    throw new InvalidDataException("Invalid Quick Stack item names.");
                }

                // Null elements fail the is test above. Duplicate names keep only their first
                // occurrence, compared ordinally.
                return values.Cast<string>().Distinct(StringComparer.Ordinal).ToArray();
            }

            var preferences = new QuickStackPreferences();
            preferences.Slots = slots;
            // These calls follow the order of the lists in the stream, so Favorites must be read
            // before Trash.
            preferences.Favorites = Names();
            preferences.Trash = Names();
            if (stream.Position != stream.Length)
            {
                throw new InvalidDataException("Unexpected data after Quick Stack preferences.");
            }

            return preferences;
        }

        /// <summary>
        /// A class record: its name, member names, per-member type codes from Type, and the decoded
        /// member values keyed by name.
        /// </summary>
        private sealed class Node
        {
            internal string Name;
            internal string[] Members;
            internal byte[] PrimitiveTypes;
            internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        }

        /// <summary>
        /// An object id that Resolve looks up once the object has been registered.
        /// </summary>
        private sealed class Reference
        {
            internal int Id;
        }

        /// <summary>
        /// A run of consecutive null array elements.
        /// </summary>
        private sealed class Nulls
        {
            internal int Count;
        }

        // A strict decoder for BinaryFormatter records. It intentionally accepts only the graph
        // shapes used by Quick Stack's favourite containers, rather than acting as a general
        // deserializer.
        private sealed class Records
        {
            private readonly BinaryReader reader;
            private readonly Dictionary<int, object> objects = new Dictionary<int, object>();
            /// <summary>
            /// depth counts nested Record calls. remainingEntries is a single budget for collection
            /// lengths and registered objects across all three lists, because only objects is
            /// cleared for each list.
            /// </summary>
            private int depth;
            private int remainingEntries = 1000000;

            internal Records(Stream stream)
            {
                // Strict UTF-8 makes invalid bytes throw instead of becoming replacement
                // characters, and the true argument leaves the caller's stream open.
                reader = new BinaryReader(stream, new UTF8Encoding(false, true), true);
            }

            private string String()
            {
                // The length prefix stores 7 bits per byte, low bits first, and the high bit marks
                // that another byte follows. At most five bytes are read, and the fifth may hold
                // only 3 bits; for example, bytes 0x85 0x01 give 5 + 128 = 133.
                int length = 0;
                for (int shift = 0; shift <= 28; shift += 7)
                {
                    byte value = reader.ReadByte();
                    if (shift == 28 && value > 7) { break; }
                    length |= (value & 0x7f) << shift;
                    if ((value & 0x80) == 0)
                    {
                        // A length larger than what remains in the stream is rejected before any
                        // buffer is read.
                        if (length > reader.BaseStream.Length - reader.BaseStream.Position)
                        {
                            throw new InvalidDataException("Invalid Quick Stack string length.");
                        }
                        var bytes = reader.ReadBytes(length);
                        if (bytes.Length != length) { throw new EndOfStreamException(); }
                        return new UTF8Encoding(false, true).GetString(bytes);
                    }
                }

                throw new InvalidDataException("Invalid Quick Stack string length.");
            }

            private int Count()
            {
                // Each declared length is charged against the shared budget, together with one
                // entry per registered object, so all of them in one read total at most a million.
                int count = reader.ReadInt32();
                if (count < 0 || count > remainingEntries)
                {
                    throw new InvalidDataException("Invalid Quick Stack collection length.");
                }

                remainingEntries -= count;
                return count;
            }

            private object Resolve(object value)
            {
                // Only ids already registered resolve, so a reference to an object that never
                // appeared fails.
                if (value is Reference reference)
                {
                    if (!objects.TryGetValue(reference.Id, out value) || value is Reference)
                    {
                        throw new InvalidDataException("Invalid Quick Stack object reference.");
                    }
                }

                return value;
            }

            internal object[] Collection(string expected)
            {
                // Ids start fresh for each list, so a reference cannot reach into a previous list.
                objects.Clear();
                if (reader.ReadByte() != 0) { throw new InvalidDataException("Missing Quick Stack collection header."); }
                // The header's root id names the list object, which is looked up once the records
                // end.
                int serialized = reader.ReadInt32();
                reader.ReadInt32(); // Header id.
                // Only format version 1.0 is accepted.
                if (reader.ReadInt32() != 1 || reader.ReadInt32() != 0)
                {
                    throw new InvalidDataException("Unsupported Quick Stack collection format.");
                }

                while (true)
                {
                    byte tag = reader.ReadByte();
                    // Tag 11 ends the stream.
                    if (tag == 11) { break; }
                    Record(tag);
                }
                if (!(Resolve(new Reference { Id = serialized }) is Node collection)
                    || !collection.Name.StartsWith(expected, StringComparison.Ordinal)
                    || !collection.Values.TryGetValue("_items", out var serializedItems)
                    || Resolve(serializedItems) is not object[] items
                    || !collection.Values.TryGetValue("_size", out var size) || size is not int count
                    || count < 0 || count > items.Length)
                {
                    throw new InvalidDataException("Invalid Quick Stack preference collection.");
                }

                // The backing array may be longer than the list, for example capacity 4 with _size
                // 2; only the first two items are returned, each reference resolved.
                return items.Take(count).Select(Resolve).ToArray();
            }

            private byte Type(byte type)
            {
                // For type code 0, the next byte is a primitive code that the member is later read
                // with. The other codes only consume their extra info and return 0, meaning the
                // member is read as a full record by Value.
                switch (type)
                {
                    case 0: return reader.ReadByte();
                    case 1: case 2: case 5: case 6: return 0;
                    case 3: String(); return 0;
                    case 4: String(); reader.ReadInt32(); return 0;
                    default: throw new InvalidDataException("Unsupported Quick Stack member type.");
                }
            }

            private object Primitive(byte type)
            {
                // Only primitive code 8, a 32-bit int, is supported.
                if (type != 8) { throw new InvalidDataException("Unsupported Quick Stack primitive."); }
                return reader.ReadInt32();
            }

            private object Value()
            {
                byte tag;
                // Library records with tag 12 may come before any value and are skipped, so they
                // are never registered.
                while ((tag = reader.ReadByte()) == 12) { reader.ReadInt32(); String(); }
                return Record(tag);
            }

            private object Register(int id, object value)
            {
                // Every registered object costs one entry from the shared budget.
                if (--remainingEntries < 0)
                {
                    throw new InvalidDataException("Too many Quick Stack preference records.");
                }
                if (objects.ContainsKey(id)) { throw new InvalidDataException("Duplicate Quick Stack object identifier."); }
                objects.Add(id, value);
                return value;
            }

            private object Record(byte tag)
            {
                // depth rises for every record and falls in finally, so nesting beyond 64 throws
                // and an exception leaves no count behind.
                if (++depth > 64) { throw new InvalidDataException("Quick Stack preferences are nested too deeply."); }
                try
                {
                    switch (tag)
                    {
                        case 12: reader.ReadInt32(); String(); return null;
                        // The reference is left unresolved here because its object may appear
                        // later; Collection resolves it afterwards.
                        case 9: return new Reference { Id = reader.ReadInt32() };
                        case 10: return null;
                        // Tag 13 carries a one-byte run length and tag 14 a four-byte length
                        // checked by Count.
                        case 13: case 14: return new Nulls { Count = tag == 13 ? reader.ReadByte() : Count() };
                        case 8: return Primitive(reader.ReadByte());
                    }

                    int id = reader.ReadInt32();
                    switch (tag)
                    {
                        case 6: return Register(id, String());
                        case 1: case 4: case 5:
                            Node pattern;
                            string name;
                            int membersCount;
                            string[] members;
                            byte[] types;
                            if (tag == 1)
                            {
                                // Tag 1 reuses the member layout of an earlier class record with
                                // the given id, but gets its own Values.
                                if (Resolve(new Reference { Id = reader.ReadInt32() }) is not Node previous)
                                {
                                    throw new InvalidDataException("Invalid Quick Stack class metadata.");
                                }
                                pattern = new Node
                                {
                                    Name = previous.Name,
                                    Members = previous.Members,
                                    PrimitiveTypes = previous.PrimitiveTypes,
                                };
                            }
                            else
                            {
                                name = String();
                                membersCount = Count();
                                // At most 16 members are accepted, which bounds the work per class
                                // record.
                                if (membersCount > 16)
                                {
                                    throw new InvalidDataException("Unexpected Quick Stack class fields.");
                                }
                                members = Enumerable.Range(0, membersCount).Select(_ => String()).ToArray();
                                types = reader.ReadBytes(membersCount);
                                if (types.Length != membersCount) { throw new EndOfStreamException(); }
                                pattern = new Node
                                {
                                    Name = name,
                                    Members = members,
                                    PrimitiveTypes = types.Select(Type).ToArray(),
                                };
                                if (tag == 5) { reader.ReadInt32(); } // Library id.
                            }
                            // The node is registered before its members are read, so a member can
                            // refer back to it.
                            Register(id, pattern);
                            for (int index = 0; index < pattern.Members.Length; ++index)
                            {
                                pattern.Values.Add(pattern.Members[index],
                                    pattern.PrimitiveTypes[index] == 0 ? Value() : Primitive(pattern.PrimitiveTypes[index]));
                            }
                            return pattern;
                        case 7: case 16: case 17:
                            // Tag 7 must declare array kind 0 and rank 1, that is, a plain
                            // one-dimensional array.
                            if (tag == 7)
                            {
                                if (reader.ReadByte() != 0 || reader.ReadInt32() != 1)
                                {
                                    throw new InvalidDataException("Unsupported Quick Stack array shape.");
                                }
                            }
                            int length = Count();
                            byte elementType = tag == 7 ? Type(reader.ReadByte()) : (byte)0;
                            var values = new object[length];
                            // The array is registered before its elements are read, so an element
                            // can refer back to it.
                            Register(id, values);
                            for (int index = 0; index < length; ++index)
                            {
                                object value = elementType == 0 ? Value() : Primitive(elementType);
                                if (value is Nulls nulls)
                                {
                                    // A run must cover at least one element and stay inside the
                                    // array. For example, with length 5 a run of 3 at index 1
                                    // leaves elements 1 to 3 null and moves index to 3, so the
                                    // loop continues at 4.
                                    if (nulls.Count < 1 || nulls.Count > length - index)
                                    {
                                        throw new InvalidDataException("Invalid Quick Stack null run.");
                                    }
                                    index += nulls.Count - 1;
                                }
                                else
                                {
                                    values[index] = value;
                                }
                            }
                            return values;
                    }

                    throw new InvalidDataException("Unsupported Quick Stack record: " + tag);
                }
                finally
                {
                    --depth;
                }
            }
        }
    }
}
