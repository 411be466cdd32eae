/*
 * Checks an update JSON payload against a fixed schema for its kind without building any objects.
 * Validate picks the Shape for the kind, refuses bytes that are not strict UTF-8, then runs a
 * byte-level Reader. Each Shape gives its keys consecutive bit flags, required keys first, so
 * ReadObject tracks the keys it has seen in one int and refuses unknown, duplicate or missing
 * keys. Values are checked by key with a narrow grammar, and any departure, including trailing
 * data, throws the same InvalidDataException.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GartaRio.Launcher
{
    internal static class BridgeShape
    {
        /// <summary>
        /// Keys every top-level document shares; the trailing space lets each Shape append its own
        /// keys to this string directly.
        /// </summary>
        const string Common = "Schema Product Kind Channel Sequence ";
        sealed class Shape
        {
            internal readonly int Required;
            internal readonly Dictionary<string, int> Bits =
                new Dictionary<string, int>(StringComparer.Ordinal);
            internal Shape(string required, string optional = "")
            {
                foreach (string key in required.Split(new[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries)) Add(key);
                // Required masks the bits assigned so far, which are exactly the required keys:
                // the Launcher shape has seven, so Required is 127 and later optional keys fall
                // outside it.
                Required = (1 << Bits.Count) - 1;
                foreach (string key in optional.Split(new[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries)) Add(key);
            }

            void Add(string key)
            {
                // Thirty keys keep every bit and the mask inside a positive int, and 64 characters
                // is the size of the Reader's label buffer, so a longer key could never be read
                // back to match.
                if (Bits.Count >= 30 || key.Length > 64) throw new InvalidOperationException();
                Bits.Add(key, 1 << Bits.Count);
            }
        }

        static readonly Shape Launcher = new Shape(Common +
            "EntrySha256 Files");
        /// <summary>
        /// Fifteen required keys take bits 0 to 14; News, the only optional key, takes bit 15 and
        /// may be absent.
        /// </summary>
        static readonly Shape Game = new Shape(Common +
            "LauncherPayloadSha256 LauncherExeSha256 Version ExpiresUtc EntryPoint Files Routes " +
            "GraphicsProfile GraphicsConfigPolicy BundleOnly", "News");
        static readonly Shape Index = new Shape(Common +
            "IndexSequence IssuedUtc ExpiresUtc Paused GameSha256 GameSize LauncherSha256 " +
            "LauncherSize");
        static readonly Shape Enrollment = new Shape(Common +
            "RootId IssuedUtc ExpiresUtc");
        static readonly Shape LauncherFile = new Shape("Path Size Sha256");
        static readonly Shape GameFile = new Shape("Path Size Sha256", "MutablePlayerState");
        static readonly Shape Route = new Shape("Id Name Arguments");
        /// <summary>
        /// With no required keys Required is 0, so an empty object is a valid news item.
        /// </summary>
        static readonly Shape News = new Shape("", "Title Body PublishedUtc");

        static InvalidDataException Invalid()
        { return new InvalidDataException("Invalid update JSON."); }

        internal static void Validate(byte[] payload, string kind)
        {
            Shape schema;
            switch (kind)
            {
                case "launcher": schema = Launcher; break;
                case "game": schema = Game; break;
                case "index": schema = Index; break;
                case "qa-enrollment": schema = Enrollment; break;
                default: throw Invalid();
            }
            if (payload == null) throw Invalid();
            // The decoder throws on invalid bytes, so malformed UTF-8 is refused before parsing; a
            // byte-order mark passes here but fails at the opening brace, since Space skips only
            // the four JSON whitespace bytes.
            try { new UTF8Encoding(false, true).GetCharCount(payload); }
            catch (DecoderFallbackException) { throw Invalid(); }
            new Reader(payload, kind).Read(schema);
        }

        sealed class Reader
        {
            readonly byte[] data;
            readonly string kind;
            int pos;
            readonly char[] label = new char[64];

            internal Reader(byte[] data, string kind) { this.data = data; this.kind = kind; }
            int Peek() { return pos < data.Length ? data[pos] : -1; }
            int Take()
            {
                if (pos == data.Length) throw Invalid();
                return data[pos++];
            }
            void Space() { while (Peek() == ' ' || Peek() == '\t' || Peek() == '\r' || Peek() == '\n') pos++; }
            bool Eat(char ch) { Space(); if (Peek() != ch) return false; pos++; return true; }
            void Need(char ch) { if (!Eat(ch)) throw Invalid(); }

            internal void Read(Shape shape)
            {
                ReadObject(shape);
                Space();
                if (pos != data.Length) throw Invalid();
            }

            void ReadObject(Shape shape)
            {
                Need('{');
                int seen = 0;
                if (!Eat('}'))
                {
                    do
                    {
                        string key = ReadString(true);
                        int bit;
                        // A key outside the shape, or one whose bit is already set, fails, so
                        // duplicate keys are never accepted.
                        if (!shape.Bits.TryGetValue(key, out bit) || (seen & bit) != 0)
                            throw Invalid();
                        seen |= bit;
                        Need(':');
                        Space();
                        switch (key)
                        {
                            // The document's Kind must equal the kind it is validated as, for
                            // example "qa-enrollment" for the enrollment shape.
                            case "Kind": if (ReadString(true) != kind) throw Invalid(); break;
                            case "Files":
                                // Files entries in the game document may carry MutablePlayerState;
                                // every other Files array uses the launcher file shape.
                                ReadArray(shape == Game ? GameFile : LauncherFile); break;
                            case "Routes": ReadArray(Route); break;
                            case "News": ReadArray(News); break;
                            case "GraphicsConfigPolicy":
                                foreach (char ch in "null") if (Take() != ch) throw Invalid();
                                break;
                            case "Paused": case "BundleOnly": case "MutablePlayerState":
                                // A value starting with t must spell true and anything else must
                                // spell false.
                                foreach (char ch in Peek() == 't' ? "true" : "false")
                                    if (Take() != ch) throw Invalid();
                                break;
                            case "Schema": ReadInteger(int.MaxValue); break;
                            case "Sequence": case "IndexSequence": case "GameSize":
                            case "LauncherSize": case "Size": ReadInteger(long.MaxValue); break;
                            default: ReadString(false); break;
                        }
                    } while (Eat(','));
                    Need('}');
                }
                // Checked after the closing brace, so an empty object or one missing any required
                // key fails.
                if ((seen & shape.Required) != shape.Required) throw Invalid();
            }

            void ReadArray(Shape item)
            {
                Need('[');
                if (Eat(']')) return;
                do ReadObject(item); while (Eat(','));
                Need(']');
            }

            void ReadInteger(long maximum)
            {
                ulong bound = (ulong)maximum;
                // A leading minus raises the bound by one so the most negative value fits: under
                // int.MaxValue, 2147483648 passes after a minus and fails without one.
                if (Peek() == '-') { pos++; bound++; }
                if (Peek() < '0' || Peek() > '9') throw Invalid();
                // A leading zero ends the number, so in 01 the second digit stays unread and fails
                // at the caller's next comma or brace check; fractions and exponents fail the same
                // way.
                if (Peek() == '0') { pos++; return; }
                ulong value = 0;
                while (Peek() >= '0' && Peek() <= '9')
                {
                    uint digit = (uint)(Take() - '0');
                    // Overflow test before multiplying: with bound 2147483647 and value 214748364,
                    // digit 7 gives 2147483640 / 10 = 214748364, which passes, while digit 8 gives
                    // 214748363 and throws.
                    if (value > (bound - digit) / 10) throw Invalid();
                    value = value * 10 + digit;
                }
            }

            string ReadString(bool capture)
            {
                Need('"');
                int count = 0;
                for (;;)
                {
                    int value = Take();
                    if (value == '\"')
                    {
                        return capture ? new string(label, 0, count) : null;
                    }
                    // Raw control bytes are refused; bytes of 0x80 and above pass only in
                    // uncaptured values, which Validate has already checked as UTF-8.
                    if (value < 0x20) throw Invalid();
                    if (value == '\\')
                    {
                        value = Take();
                        if (value == 'u')
                        {
                            value = Hex4();
                            if (char.IsLowSurrogate((char)value)) throw Invalid();
                            if (char.IsHighSurrogate((char)value) &&
                                (Take() != '\\' || Take() != 'u' ||
                                 !char.IsLowSurrogate((char)Hex4()))) throw Invalid();
                        }
                        else if (capture || "\"\\/bfnrt".IndexOf((char)value) < 0)
                            throw Invalid();
                    }
                    if (capture)
                    {
                        // A key longer than 64 characters, or holding any non-ASCII character,
                        // escaped or not, fails.
                        if (value >= 0x80 || count == label.Length) throw Invalid();
                        label[count++] = (char)value;
                    }
                }
            }

            int Hex4()
            {
                int value = 0;
                for (int i = 0; i < 4; i++)
                {
                    int ch = Take();
                    // Letters map by their ASCII codes: 'A' is 65, so subtracting 55 gives 10, and
                    // 'a' is 97, so subtracting 87 gives 10.
                    if (ch >= '0' && ch <= '9') ch -= '0';
                    else if (ch >= 'A' && ch <= 'F') ch -= 55;
                    else if (ch >= 'a' && ch <= 'f') ch -= 87;
                    else throw Invalid();
                    value = (value << 4) + ch;
                }
                return value;
            }
        }
    }
}
