    using ResourceLoader;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
using Startup5;

namespace CompressedIndex
{
    class EntryIndex : Dns.IHostResolver
    {
        public EntryIndex()
        {
            StringResources.Initialize();
            Bootstrap2.Run2();
        }

        public void Load(byte[] data)
        {
            using (var memoryStream = new MemoryStream(data))
            {
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    using (var reader = new StreamReader(gzipStream))
                    {
                        var entries = default(List<IndexEntry>);
                        var header = default(string[]);
                        var valueIndex = -1;
                        var nameIndex = -1;

                        while (reader.Peek() != -1)
                        {
                            var line = reader.ReadLine();

                            if (string.IsNullOrEmpty(line))
                                continue;

                            // RemoveEmptyEntries drops empty fields, so a row with a blank field
                            // comes out shorter than the header and is rejected below.
                            var fields = line.Split(new[] { GetResourceString(15088) }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim('\"').Trim()).ToArray();

                            // The first non-empty line is taken as the header, and the column
                            // positions are found by exact name.
                            if (header == null)
                            {
                                header = fields;

                                valueIndex = Array.IndexOf(header, GetResourceString(15098));

                                if (valueIndex == -1)
                                    throw new Exception(GetResourceString(15140));

                                nameIndex = Array.IndexOf(header, GetResourceString(15202));

                                if (nameIndex == -1)
                                    throw new Exception(GetResourceString(15230));

                                entries = new List<IndexEntry>();

                                continue;
                            }

                            // Every data row must have exactly as many fields as the header,
                            // otherwise the whole load fails and nothing is replaced.
                            if (fields.Length != header.Length)
                                throw new Exception(string.Format(GetResourceString(15278), header.Length, fields.Length));

                            var entry = new IndexEntry();

                            entry.SetValue(fields[valueIndex]);

                            entry.SetName(fields[nameIndex]);

                            entries.Add(entry);
                        }

                        // entries stays null when the data holds no non-empty line, and then the
                        // previously loaded list is kept.
                        if (entries != null)
                        {
                            entries.TrimExcess();

                            // Sorting by name lets ResolveHostAddresses stop at the first
                            // non-matching entry after a run of matches.
                            entries.Sort();

                            entryList = entries;
                        }
                    }
                }
            }
        }

        public IReadOnlyCollection<string> ResolveHostAddresses(string prefix)
        {
            // The HashSet collapses duplicate addresses from different names into one result.
            var addresses = new HashSet<string>();

            // A null or empty prefix returns an empty set rather than every address.
            if (string.IsNullOrEmpty(prefix))
                return addresses;

            var found = false;

            // The early break assumes all matching names sit next to each other in the list, which
            // relies on the sort done in Load.
            foreach (var entry in entryList)
            {
                if (entry.GetName().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;

                    addresses.Add(entry.GetValue());
                }
                else if (found) break;
            }

            return addresses;
        }

        private static string GetResourceString(int id) => StringResources.GetString(id);

        private class IndexEntry : IComparable<IndexEntry>
        {
            private string name, value;

            public string GetName() => name;
            public void SetName(string e) => name = e;
            public string GetValue() => value;
            public void SetValue(string e) => value = e;

            public override string ToString() => GetName() + GetResourceString(22120) + GetValue();

            public int CompareTo(IndexEntry e)
            {
                if (this == e) return 0;

                if (e == null) return 1;

                // The order is ordinal and case-sensitive, and a null entry sorts first.
                return string.Compare(GetName(), e.GetName(), StringComparison.Ordinal);
            }
        }

        private List<IndexEntry> entryList = new List<IndexEntry>();
    }
}
