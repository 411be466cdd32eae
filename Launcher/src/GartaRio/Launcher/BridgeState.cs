/*
 * Declares the data contracts for a payload-and-signature envelope, a release manifest with its
 * files, package, routes and news, and the active-install state, all shaped for
 * DataContractJsonSerializer. Members marked IsRequired make deserialization fail when they are
 * absent; the other members fall back to null, false or zero. VerifiedRelease and TransferProgress
 * are plain in-memory holders with no serialization attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace GartaRio.Launcher
{
    [DataContract] internal sealed class Envelope
    {
        /// <summary>
        /// The payload and the signature are both carried as base64 strings.
        /// </summary>
        [DataMember(IsRequired = true)] public string PayloadBase64;
        [DataMember(IsRequired = true)] public string SignatureBase64;
    }
    [DataContract] internal sealed class ReleaseManifest
    {
        [DataMember(IsRequired = true)] public int Schema;
        [DataMember(IsRequired = true)] public string Product;
        /// <summary>
        /// Sequence also forms the first part of VerifiedRelease.Id.
        /// </summary>
        [DataMember(IsRequired = true)] public long Sequence;
        [DataMember(IsRequired = true)] public string Version;
        [DataMember(IsRequired = true)] public string ExpiresUtc;
        [DataMember(IsRequired = true)] public string EntryPoint;
        [DataMember(IsRequired = true)] public List<ReleaseFile> Files;
        [DataMember(IsRequired = true)] public List<GameRoute> Routes;
        [DataMember] public List<NewsItem> News;
        [DataMember] public ReleasePackage Package;
        [DataMember] public bool BundleOnly;
        [DataMember] public string GraphicsProfile;
        [DataMember] public string GraphicsConfigPolicy;
    }
    [DataContract] internal sealed class ReleaseFile
    {
        [DataMember(IsRequired = true)] public string Path;
        [DataMember(IsRequired = true)] public long Size;
        [DataMember(IsRequired = true)] public string Sha256;
        [DataMember] public string Url;
        [DataMember] public bool MutablePlayerState;
    }
    [DataContract] internal sealed class ReleasePackage
    {
        [DataMember(IsRequired = true)] public long Size;
        [DataMember(IsRequired = true)] public string Sha256;
        [DataMember(IsRequired = true)] public string Url;
    }
    [DataContract] internal sealed class GameRoute
    {
        [DataMember(IsRequired = true)] public string Id;
        [DataMember(IsRequired = true)] public string Name;
        [DataMember(IsRequired = true)] public string Arguments;
        /// <summary>
        /// ToString yields Name, so anything that formats a route shows its name.
        /// </summary>
        public override string ToString() { return Name; }
    }
    [DataContract] internal sealed class NewsItem
    {
        [DataMember] public string Title;
        [DataMember] public string Body;
        [DataMember] public string PublishedUtc;
    }
    [DataContract] internal sealed class ActiveState
    {
        [DataMember(IsRequired = true)] public string ReleaseId;
        [DataMember(IsRequired = true)] public string PayloadSha256;
        [DataMember(IsRequired = true)] public long Sequence;
        [DataMember(IsRequired = true)] public long HighestSequence;
        [DataMember(IsRequired = true)] public string HighestPayloadSha256;
    }
    internal sealed class VerifiedRelease
    {
        /// <summary>
        /// Manifest and PayloadSha256 must both be set before Id is read, or Id throws.
        /// </summary>
        internal ReleaseManifest Manifest;
        internal byte[] EnvelopeBytes;
        internal string PayloadSha256;
        /// <summary>
        /// Sequence 42, for example, gives "42-" plus the first 16 characters of the digest; the
        /// invariant culture keeps the number free of grouping or local digits, and a digest
        /// shorter than 16 characters makes Substring throw.
        /// </summary>
        internal string Id { get { return Manifest.Sequence.ToString(CultureInfo.InvariantCulture) + "-" + PayloadSha256.Substring(0, 16); } }
    }
    /// <summary>
    /// Plain holder for one progress update; the constructor sets all three fields.
    /// </summary>
    internal sealed class TransferProgress
    {
        internal string Message;
        internal long Completed;
        internal long Total;
        internal TransferProgress(string message, long completed, long total)
        {
            Message = message;
            Completed = completed;
            Total = total;
        }
    }
}
