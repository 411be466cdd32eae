using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace GartaRio.Removal
{
    internal sealed class Item
    {
        public long Size;
        public string Digest;
        public bool Personal;
    }

    // One descriptor from the embedded inventory.
    internal sealed class Catalog
    {
        public string Id;
        public string Payload;
        public string Envelope;
        public Catalog Launcher;
        public readonly Dictionary<string, Item> Files = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "cache", "log", "sflog", "avital", "avital/log", "data", "data/gui" };

        /// <summary>
        /// Lines starting with "@" open a descriptor with sequence, payload and envelope. Each other
        /// tab-separated line adds path, size, digest and personal flag to the latest descriptor. A
        /// file line before any descriptor throws.
        /// </summary>
        public static List<Catalog> Load()
        {
            var catalogs = new List<Catalog>();
            Catalog current = null;
            using (var raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("inventory"))
            using (var input = new GZipStream(raw, CompressionMode.Decompress))
            using (var lines = new StreamReader(input, Encoding.UTF8)) {
                string line;
                while ((line = lines.ReadLine()) != null) {
                    var fields = line.Split('\t');
                    if (fields[0] == "@") {
                        // A sequence "12" with a payload starting "0123456789abcdef" gives Id
                        // "12-0123456789abcdef".
                        current = new Catalog {
                            Id = fields[1] + "-" + fields[2].Substring(0, 16),
                            Payload = fields[2],
                            Envelope = fields[3],
                        };
                        catalogs.Add(current);
                        continue;
                    }
                    // Add throws on a duplicate path, compared case-insensitively.
                    current.Files.Add(fields[0], new Item {
                        Size = long.Parse(fields[1]),
                        Digest = fields[2],
                        Personal = fields[3] == "1",
                    });
                    // Registers each ancestor, so "data/gui/a.png" adds "data" and "data/gui".
                    for (var p = fields[0].IndexOf('/'); p >= 0; p = fields[0].IndexOf('/', p + 1))
                        current.Parents.Add(fields[0].Substring(0, p));
                }
            }
            return catalogs;
        }

        /// <summary>
        /// Skipping Id plus "-r-" must leave exactly 32 lowercase hex digits. \z, unlike $, refuses
        /// a trailing newline.
        /// </summary>
        public bool Matches(string slot)
        {
            // Installer-owned slots do not carry a launcher source marker.
            // The cleanup executable matches the complete catalog only.
            return slot == Id || (Launcher == null && slot.StartsWith(Id + "-r-", StringComparison.Ordinal) && Regex.IsMatch(slot.Substring(Id.Length + 3), @"\A[0-9a-f]{32}\z"));
        }
    }
}
