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
    [DataContract]
    internal sealed class LauncherList : BridgeDocument
    {
        [DataMember] public List<ReleaseFile> Files;
        [DataMember] public string EntrySha256;

        internal string ExeSha256
        {
            // Single throws unless the path occurs exactly once. Launcher() ensures that it does.
            get { return Files.Single(f => f.Path == "亂世代啟動器.exe").Sha256; }
        }
    }

    [DataContract]
    internal sealed class GameBinding : BridgeDocument
    {
        [DataMember] public string LauncherPayloadSha256;
        [DataMember] public string LauncherExeSha256;
    }

    internal sealed class BridgeSignatures
    {
        internal const int SmallLimit = 65536, GameLimit = 24 * 1024 * 1024;
        readonly LauncherPolicy[] keys;

        internal BridgeSignatures(LauncherPolicy primary, LauncherPolicy reserve)
        {
            keys = new[] { primary, reserve };
            foreach (LauncherPolicy key in keys)
            {
                key.Validate();
                byte[] modulus = Convert.FromBase64String(key.ModulusBase64);
                // 384 or 512 bytes is a 3072- or 4096-bit modulus. A first byte of at least 128
                // means the top bit is set, so there is no padding zero and the length is exact.
                // AQAB is exponent 65537, which matches the bytes imported below.
                Require((modulus.Length == 384 || modulus.Length == 512) && modulus[0] >= 128 &&
                    key.ExponentBase64 == "AQAB");
            }
            Require(!Hash.Equal(primary.KeyPin, reserve.KeyPin));
        }

        static void Require(bool condition)
        {
            if (!condition) throw new InvalidDataException("更新檔案或版本綁定不符。");
        }

        internal static bool Digest(string hash)
        { return Hash.IsSha(hash) && hash == hash.ToLowerInvariant(); }

        static byte[] Base64(string source, int start, int length)
        {
            string value = source.Substring(start, length);
            byte[] bytes = Convert.FromBase64String(value);
            // The round trip accepts only the canonical Base64 text, because FromBase64String also
            // accepts whitespace and other spellings of the same bytes.
            Require(Convert.ToBase64String(bytes) == value);
            return bytes;
        }

        T Read<T>(byte[] wire, string kind, string channel, out LauncherPolicy signer)
            where T : BridgeDocument
        {
            Require(wire != null && wire.Length <= (kind == "game" ? GameLimit : SmallLimit));
            string text = Encoding.ASCII.GetString(wire);
            // The first match is the real boundary, because the payload Base64 cannot contain a
            // quote.
            int split = text.IndexOf("\",\"SignatureBase64\":\"", StringComparison.Ordinal);
            Require(text.StartsWith("{\"PayloadBase64\":\"", StringComparison.Ordinal) &&
                text.EndsWith("\"}", StringComparison.Ordinal) &&
                split > "{\"PayloadBase64\":\"".Length);
            int start = split + "\",\"SignatureBase64\":\"".Length;
            // Subtracting 2 drops the closing quote and brace.
            int signatureLength = text.Length - start - 2;
            // Base64 of a 384-byte signature is 512 characters and of a 512-byte one is 684 (171
            // groups of 4), so only the two pinned key sizes get through.
            Require(signatureLength == 512 || signatureLength == 684);
            byte[] signature = Base64(text, start, signatureLength);
            byte[] payload = Base64(text, "{\"PayloadBase64\":\"".Length,
                split - "{\"PayloadBase64\":\"".Length);
            Require(payload.Length <= 16 * 1024 * 1024);
            foreach (LauncherPolicy candidate in keys)
            {
                byte[] modulus = Convert.FromBase64String(candidate.ModulusBase64);
                // An RSA signature is exactly as long as its modulus, so a key of a different size
                // cannot match and is skipped.
                if (modulus.Length != signature.Length) continue;
                // Provider type 24 is the RSA/AES provider, which can verify SHA-256. The key is
                // ephemeral, so nothing is left in a key container.
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)
                    { Flags = CspProviderFlags.CreateEphemeralKey }))
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = modulus,
                        Exponent = new byte[] { 1, 0, 1 }
                    });
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                        continue;
                }
                // The shape check runs only after a signature has verified, and it runs before
                // deserialization.
                BridgeShape.Validate(payload, kind);
                T value = Json.Read<T>(payload);
                Require(value.Schema == 1 && value.Product == "GartaRio.Commercial.PC" &&
                    value.Kind == kind && value.Channel == channel && value.Sequence > 0);
                value.PayloadSha256 = Hash.Bytes(payload);
                signer = candidate;
                return value;
            }
            throw new InvalidDataException("更新簽章驗證失敗。");
        }

        internal UpdateIndex PreviousIndex(byte[] wire, bool qa)
        {
            LauncherPolicy signer;
            UpdateIndex value = Read<UpdateIndex>(wire, "index", qa ? "qa" : "pc", out signer);
            Require(value.IndexSequence > 0 && Digest(value.GameSha256) &&
                Digest(value.LauncherSha256) && value.GameSize > 0 &&
                value.GameSize <= GameLimit && value.LauncherSize > 0 &&
                value.LauncherSize <= SmallLimit);
            return value;
        }

        internal UpdateIndex Index(byte[] wire, byte[] previous, byte[] enrollment,
            string rootId, DateTime now)
        {
            // Passing an enrollment selects the qa channel. The enrollment must then share the
            // index sequence and name this root.
            bool qa = enrollment != null;
            UpdateIndex value = PreviousIndex(wire, qa);
            value.CheckTime(now);
            if (qa)
            {
                LauncherPolicy signer;
                QaEnrollment trust = Read<QaEnrollment>(enrollment, "qa-enrollment", "qa",
                    out signer);
                trust.CheckTime(now);
                Require(trust.Sequence == value.Sequence && !string.IsNullOrEmpty(rootId) &&
                    trust.RootId == rootId);
            }
            if (previous != null) value.ComparePrevious(PreviousIndex(previous, qa));
            return value;
        }

        internal LauncherList Launcher(byte[] wire, string entryHash)
        {
            LauncherPolicy signer;
            LauncherList value = Read<LauncherList>(wire, "launcher", "pc", out signer);
            // With the count equal and Remove failing on unknown or repeated paths, the list holds
            // exactly the five launcher paths, each once.
            Require(Digest(entryHash) && value.EntrySha256 == entryHash &&
                value.Files.Count == launcherFiles.Length);
            var required = new HashSet<string>(launcherFiles, StringComparer.Ordinal);
            foreach (ReleaseFile file in value.Files)
            {
                Require(required.Remove(file.Path) && Digest(file.Sha256) &&
                    file.Size > 0 && file.Size <= 128L * 1024 * 1024);
            }
            return value;
        }

        internal VerifiedRelease Game(byte[] wire, LauncherList launcher,
            DateTime expiryCheck)
        {
            LauncherPolicy signer;
            GameBinding binding = Read<GameBinding>(wire, "game", "pc", out signer);
            // The game document is bound to this exact launcher payload and launcher exe hash.
            Require(binding.Sequence == launcher.Sequence &&
                binding.LauncherPayloadSha256 == launcher.PayloadSha256 &&
                binding.LauncherExeSha256 == launcher.ExeSha256);
            VerifiedRelease result = ManifestVerifier.Verify(wire, signer, expiryCheck);
            ReleaseManifest m = result.Manifest;
            Require(m.BundleOnly && m.Package == null &&
                Regex.IsMatch(m.Version, "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\z") &&
                m.Files.Any(f => f.Path == "Game.exe" && f.Size > 0) &&
                m.Files.Count(f => f.MutablePlayerState) == 2);
            var objects = new Dictionary<string, long>(StringComparer.Ordinal);
            // One hash may appear in both lists, but it must always carry the same size.
            foreach (ReleaseFile file in m.Files.Concat(launcher.Files))
            {
                Require(Digest(file.Sha256) && (!objects.TryGetValue(file.Sha256, out long old) ||
                    old == file.Size));
                objects[file.Sha256] = file.Size;
            }
            return result;
        }

        internal VerifiedRelease Candidate(UpdateIndex index, byte[] gameWire,
            byte[] launcherWire, string entryHash, DateTime now, out LauncherList launcher)
        {
            index.CheckTime(now);
            // The raw size and hash are checked against the index before either document is
            // parsed.
            Require(!index.Paused && gameWire.Length == index.GameSize &&
                launcherWire.Length == index.LauncherSize &&
                Hash.Bytes(gameWire) == index.GameSha256 &&
                Hash.Bytes(launcherWire) == index.LauncherSha256);
            launcher = Launcher(launcherWire, entryHash);
            Require(launcher.Sequence == index.Sequence);
            return Game(gameWire, launcher, now);
        }

        static readonly string[] launcherFiles = { "亂世代啟動器.exe",
            "亂世代啟動器.exe.config", "assets/brand.png", "assets/hero.png", "assets/player.ico" };
    }

    internal static class BridgeShape
    {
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
                // Required keys take the low bits, so the mask is every bit below the count. For
                // example, the launcher shape has 7 required keys, giving a mask of 127, while
                // optional keys get higher bits outside the mask.
                Required = (1 << Bits.Count) - 1;
                foreach (string key in optional.Split(new[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries)) Add(key);
            }

            void Add(string key)
            {
                // The limit of 30 keeps 1 << Count a positive int. The 64-character limit matches
                // the capture buffer in Reader.
                if (Bits.Count >= 30 || key.Length > 64) throw new InvalidOperationException();
                Bits.Add(key, 1 << Bits.Count);
            }
        }

        static readonly Shape Launcher = new Shape(Common +
            "EntrySha256 Files");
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
            // A strict UTF-8 decoder throws on malformed bytes, which rejects them before the
            // byte-level reader runs.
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
                // Anything other than whitespace after the top-level object is rejected.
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
                        // Unknown keys and repeated keys are both rejected, so each key is seen
                        // once.
                        if (!shape.Bits.TryGetValue(key, out bit) || (seen & bit) != 0)
                            throw Invalid();
                        seen |= bit;
                        Need(':');
                        Space();
                        switch (key)
                        {
                            // The Kind inside the payload must equal the kind the caller asked
                            // for.
                            case "Kind": if (ReadString(true) != kind) throw Invalid(); break;
                            case "Files":
                                ReadArray(shape == Game ? GameFile : LauncherFile); break;
                            case "Routes": ReadArray(Route); break;
                            case "News": ReadArray(News); break;
                            case "GraphicsConfigPolicy":
                                // GraphicsConfigPolicy must be the literal null.
                                foreach (char ch in "null") if (Take() != ch) throw Invalid();
                                break;
                            case "Paused": case "BundleOnly": case "MutablePlayerState":
                                // A first character of 't' must spell true. Anything else must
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
                // Every required key must have appeared. An empty object passes only for shapes
                // with no required keys, such as News.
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
                // A minus sign raises the bound by one, because the negative range reaches one
                // step further, for example 2147483648 for int.
                if (Peek() == '-') { pos++; bound++; }
                if (Peek() < '0' || Peek() > '9') throw Invalid();
                // A leading zero ends the number at once, so "01" leaves a '1' that the next
                // expected token rejects. A fraction or exponent is rejected in the same way.
                if (Peek() == '0') { pos++; return; }
                ulong value = 0;
                while (Peek() >= '0' && Peek() <= '9')
                {
                    uint digit = (uint)(Take() - '0');
                    // This tests value * 10 + digit <= bound without overflowing. For an int with
                    // value 214748364, digit 8 gives (2147483647 - 8) / 10 = 214748363, which is
                    // below value and is rejected, while digit 7 is allowed.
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
                    // Raw control characters are not allowed inside JSON strings.
                    if (value < 0x20) throw Invalid();
                    if (value == '\\')
                    {
                        value = Take();
                        if (value == 'u')
                        {
                            value = Hex4();
                            // A lone low surrogate is rejected. A high surrogate must be followed
                            // at once by an escaped low surrogate.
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
                        // Captured text must be ASCII and at most 64 characters. Multi-byte UTF-8
                        // and any escape decoding to 0x80 or above are rejected.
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
                    // 55 is 'A' minus 10 and 87 is 'a' minus 10, so both letter cases map to 10
                    // through 15.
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

    internal sealed class BridgeSlot : IDisposable
    {
        internal const string LauncherEnvelope = ".launcher-envelope.json";
        internal const string GameEnvelope = ".release-envelope.json";

        internal string LauncherDirectory { get { return launcherDirectory; } }
        internal readonly string GameDirectory;
        internal readonly string Id;
        internal string EntryHash { get; private set; }
        internal LauncherList Launcher { get; private set; }
        internal VerifiedRelease Release { get; private set; }
        internal byte[] LauncherWire { get; private set; }

        readonly BridgeRoot root;
        readonly string app, launcherDirectory;
        VerifiedFileScope gameScope;
        readonly List<IDisposable> held = new List<IDisposable>();

        private BridgeSlot(BridgeRoot root, ActiveState pointer)
        {
            ValidatePointer(pointer);
            this.root = root;
            Id = pointer.ReleaseId;
            app = Path.Combine(root.Root, "App");
            launcherDirectory = Path.Combine(app, "versions", Id);
            GameDirectory = Path.Combine(root.Store, "versions", Id);
        }

        static void Require(bool condition)
        {
            if (!condition) throw new InvalidDataException("啟動器、遊戲或版本紀錄不相符。");
        }

        internal static void ValidatePointer(ActiveState pointer)
        {
            // The highest sequence may not be below the current one. When they are equal, both
            // hashes must match.
            Require(pointer != null && pointer.Sequence > 0 &&
                BridgeSignatures.Digest(pointer.PayloadSha256) &&
                pointer.HighestSequence >= pointer.Sequence &&
                BridgeSignatures.Digest(pointer.HighestPayloadSha256) &&
                (pointer.HighestSequence != pointer.Sequence ||
                 pointer.HighestPayloadSha256 == pointer.PayloadSha256));
            // The id is the sequence, a dash and the first 16 hex digits of the payload hash, for
            // example 42-0123456789abcdef.
            Require(pointer.ReleaseId == pointer.Sequence.ToString(
                CultureInfo.InvariantCulture) + "-" + pointer.PayloadSha256.Substring(0, 16));
        }

        internal static ActiveState Pointer(BridgeRoot root, bool previous)
        {
            string file = Path.Combine(root.Store, previous ? "previous.json" : "active.json");
            using (FileStream stream = root.ReadLeaf(file, false))
            {
                ActiveState value = Json.Read<ActiveState>(BridgeRoot.ReadBounded(stream, 4096));
                ValidatePointer(value);
                return value;
            }
        }

        /// <summary>
        /// Held resources stay open until Dispose, which closes them in reverse order.
        /// </summary>
        T Hold<T>(T resource) where T : IDisposable
        {
            held.Add(resource);
            return resource;
        }

        static string Digest(FileStream stream)
        {
            using (var hash = SHA256.Create()) return Hash.Hex(hash.ComputeHash(stream));
        }

        static void Match(FileStream stream, ReleaseFile expected)
        {
            Require(stream.Length == expected.Size && Digest(stream) == expected.Sha256);
        }

        internal static BridgeSlot Open(BridgeRoot root, ActiveState pointer,
            BridgeSignatures signatures)
        {
            var slot = new BridgeSlot(root, pointer);
            // A failed load disposes everything already held before rethrowing.
            try { slot.Load(pointer, signatures); return slot; }
            catch { slot.Dispose(); throw; }
        }

        void Load(ActiveState pointer, BridgeSignatures signatures)
        {
            root.Validate();
            FileStream entry = Hold(root.ReadLeaf(Path.Combine(app,
                "亂世代啟動器.exe"), false));
            Require(entry.Length > 0 && entry.Length <= 128L * 1024 * 1024);
            EntryHash = Digest(entry);
            var files = Hold(new VerifiedFileScope(launcherDirectory));
            gameScope = Hold(new VerifiedFileScope(GameDirectory));
            FileStream launcherEnvelope = Hold(root.ReadLeaf(Path.Combine(
                launcherDirectory, LauncherEnvelope), false));
            LauncherWire = BridgeRoot.ReadBounded(launcherEnvelope,
                BridgeSignatures.SmallLimit);
            // The signed launcher list must record the hash of the entry exe on disk.
            Launcher = signatures.Launcher(LauncherWire, EntryHash);
            Require(Launcher.Sequence == pointer.Sequence);
            foreach (ReleaseFile file in Launcher.Files)
                Match(Hold(files.OpenRead(file.Path)), file);

            FileStream gameEnvelope = Hold(root.ReadLeaf(Path.Combine(GameDirectory,
                GameEnvelope), false));
            byte[] gameWire = BridgeRoot.ReadBounded(gameEnvelope,
                BridgeSignatures.GameLimit);
            Release = signatures.Game(gameWire, Launcher, DateTime.MinValue);
            Require(Release.Id == Id && Release.PayloadSha256 == pointer.PayloadSha256);
            ValidateNamespace();
        }

        internal void PinGame()
        {
            ValidateNamespace();
            Match(Hold(gameScope.OpenRead("Game.exe")),
                Release.Manifest.Files.Single(f => f.Path == "Game.exe"));
        }

        static void CheckChildren(string directory, string[] files, string[] folders)
        {
            // Names compare case-insensitively. Any entry not expected, or of the wrong type,
            // makes Remove fail.
            var names = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            var idNames = new HashSet<string>(folders, StringComparer.OrdinalIgnoreCase);
            foreach (string child in Directory.EnumerateFileSystemEntries(directory))
            {
                FileAttributes attributes = File.GetAttributes(child);
                // Reparse points are rejected among the children.
                Require((attributes & FileAttributes.ReparsePoint) == 0);
                HashSet<string> target = ((attributes & FileAttributes.Directory) == 0 ?
                    names : idNames);
                Require(target.Remove(Path.GetFileName(child)));
            }
            // Every expected file and folder must be present.
            Require(names.Count == 0 && idNames.Count == 0);
        }

        internal void ValidateNamespace()
        {
            // An empty held list means the slot has been disposed.
            if (held.Count == 0) throw new ObjectDisposedException("BridgeSlot");
            root.Validate();
            var appNames = new List<string>{"亂世代啟動器.exe"};
            // The two icons are allowed only when they exist.
            foreach (string icon in new[] { "brand.ico", "uninstall-brand.ico" })
                if (File.Exists(Path.Combine(app, icon))) appNames.Add(icon);
            CheckChildren(app, appNames.ToArray(), new[] { "versions", "Support", "bundle" });
            CheckChildren(launcherDirectory, new[] { "亂世代啟動器.exe",
                "亂世代啟動器.exe.config", LauncherEnvelope }, new[] { "assets" });
            CheckChildren(Path.Combine(launcherDirectory, "assets"),
                new[] { "brand.png", "hero.png", "player.ico" }, new string[0]);
        }

        internal Process StartLauncher()
        {
            Require(root.Slot == null);
            ValidateNamespace();
            return Process.Start(new ProcessStartInfo(
                Path.Combine(launcherDirectory, "亂世代啟動器.exe"))
            {
                Arguments = "--installed-slot",
                WorkingDirectory = launcherDirectory,
                UseShellExecute = false
            });
        }

        public void Dispose()
        {
            for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose();
            held.Clear();
        }
    }

    [DataContract]
    internal sealed class BridgeBoot
    {
        [DataMember(IsRequired = true)] public ActiveState Confirmed;
        [DataMember(IsRequired = true)] public ActiveState Trial;
        [DataMember(IsRequired = true)] public int Failures;
        [DataMember(IsRequired = true)] public bool GameStarted;

        /// <summary>
        /// Any null argument gives false, so Same(null, null) is false.
        /// </summary>
        internal static bool Same(ActiveState a, ActiveState b)
        {
            return a != null && b != null && a.Sequence == b.Sequence &&
                a.PayloadSha256 == b.PayloadSha256 && a.ReleaseId == b.ReleaseId;
        }

        internal static ActiveState Pointer(VerifiedRelease release)
        {
            return new ActiveState
            {
                Sequence = release.Manifest.Sequence,
                HighestSequence = release.Manifest.Sequence,
                PayloadSha256 = release.PayloadSha256,
                HighestPayloadSha256 = release.PayloadSha256,
                ReleaseId = release.Id
            };
        }

        internal void Validate()
        {
            BridgeSlot.ValidatePointer(Confirmed);
            // Failures stay between 0 and 2 and can be nonzero only while a trial exists. A
            // confirmed pointer must be its own highest.
            if (Confirmed.Sequence != Confirmed.HighestSequence ||
                Failures < 0 || Failures > 2 || (Trial == null && Failures != 0))
                throw Invalid();
            if (Trial != null)
            {
                BridgeSlot.ValidatePointer(Trial);
                // A trial must be newer than the confirmed release.
                if (Trial.Sequence <= Confirmed.Sequence ||
                    Trial.Sequence != Trial.HighestSequence) throw Invalid();
            }
        }

        static InvalidDataException Invalid()
        { return new InvalidDataException("版本確認紀錄不符，請使用完整安裝檔。"); }

        internal void Prepare(ActiveState next, bool explicitRetry)
        {
            Validate();
            BridgeSlot.ValidatePointer(next);
            // The next pointer must be newer than the confirmed one and not older than the trial.
            // At the trial's sequence it must be the same pointer.
            if (next.Sequence <= Confirmed.Sequence || next.Sequence != next.HighestSequence ||
                (Trial != null && (next.Sequence < Trial.Sequence ||
                (next.Sequence == Trial.Sequence && !Same(next, Trial)))))
                throw Invalid();
            // Re-preparing the same trial keeps its failure count unless the retry is explicit. A
            // null Trial always resets the count, because Same is false.
            if (!Same(next, Trial) || explicitRetry) Failures = 0;
            Trial = next;
        }

        internal ActiveState Select(ActiveState active, ActiveState previous)
        {
            Validate();
            if (active == null)
            {
                if (previous != null) BridgeSlot.ValidatePointer(previous);
                // With no active pointer, previous is used only when it equals the confirmed
                // pointer.
                return Same(previous, Confirmed) ? previous : Confirmed;
            }
            BridgeSlot.ValidatePointer(active);
            if (Same(active, Confirmed)) return Confirmed;
            if (!Same(active, Trial)) throw Invalid();
            // Two failures send the trial back to the confirmed release.
            return Failures < 2 ? Trial : Confirmed;
        }

        internal bool Failed(ActiveState launched, bool imageInvalid, int exitCode)
        {
            Validate();
            // Only the current trial can fail, and only while it is below two failures. A valid
            // image with exit code 0 is not a failure.
            if (!Same(launched, Trial) || Failures == 2 || (!imageInvalid && exitCode == 0))
                return false;
            // An invalid image counts as final at once. A nonzero exit adds one failure.
            Failures = imageInvalid ? 2 : Failures + 1;
            return true;
        }

        internal bool Confirm(ActiveState active, ActiveState running)
        {
            // The running pointer must be the one Select would pick now.
            if (!Same(Select(active, null), running)) throw Invalid();
            // A confirmed release that is running changes nothing.
            if (Same(running, Confirmed)) return false;
            Confirmed = Trial;
            Trial = null;
            Failures = 0;
            GameStarted = false;
            return true;
        }
    }
}
