/*
 * Data-contract types for signed update documents: the header every document carries, and a timed
 * variant whose issue and expiry stamps CheckTime checks against the current time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace GartaRio.Launcher {
    [DataContract]
    internal class BridgeDocument {
        [DataMember] public int Schema;
        [DataMember] public string Product;
        [DataMember] public string Kind;
        [DataMember] public string Channel;
        [DataMember] public long Sequence;
        /// <summary>
        /// Not marked as a data member, so serialization neither reads nor writes it.
        /// </summary>
        internal string PayloadSha256;
    }

    [DataContract]
    internal class TimedDocument : BridgeDocument {
        [DataMember] public string IssuedUtc;
        [DataMember] public string ExpiresUtc;

        public void CheckTime(DateTime now)
        {
            // Only an index document on the pc channel skips the clock checks; it still needs both
            // stamps to parse and the issue time to come first.
            bool indexedTime = Kind != "index" || Channel != "pc";
            // Both stamps must match the exact UTC form with seconds and a trailing Z; a checked
            // document also needs a UTC now within [issued, expires) and a window of at most 14
            // days, so 14 days exactly passes and one second more fails.
            if (!DateTime.TryParseExact(
                    IssuedUtc,
                    "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTime issued)
                || !DateTime.TryParseExact(
                    ExpiresUtc,
                    "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTime expires)
                || issued >= expires
                || indexedTime && (
                    now.Kind != DateTimeKind.Utc
                    || now < issued
                    || now >= expires
                    || expires - issued > TimeSpan.FromDays(14))) {
                throw new InvalidDataException("更新資訊不在有效期間，請確認電腦時間。");
            }
        }
    }
}
