/*
 * Data contracts for the signed update index and the QA enrollment, both time-checked documents.
 * ComparePrevious rejects a new index that changes channel, moves a counter backwards, or repeats
 * a counter with different content. For example, IndexSequence 5 after 5 with another payload hash
 * fails, and an unchanged Sequence must keep the same game and launcher hashes and sizes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;

namespace GartaRio.Launcher
{
    [DataContract]
    sealed class UpdateIndex : TimedDocument
    {
        [DataMember] public long IndexSequence;
        [DataMember] public bool Paused;
        [DataMember] public string GameSha256;
        [DataMember] public int GameSize;
        [DataMember] public string LauncherSha256;
        [DataMember] public int LauncherSize;

        public void ComparePrevious(UpdateIndex previous)
        {
            if (previous == null) return;
            if (Channel != previous.Channel || IndexSequence < previous.IndexSequence
                || (IndexSequence == previous.IndexSequence && PayloadSha256 != previous.PayloadSha256)
                || Sequence < previous.Sequence
                || (Sequence == previous.Sequence && (GameSha256 != previous.GameSha256 || LauncherSha256 != previous.LauncherSha256
                    || GameSize != previous.GameSize || LauncherSize != previous.LauncherSize)))
                throw new InvalidDataException("更新索引較舊或同版內容不同。");
        }
    }

    [DataContract]
    sealed class QaEnrollment : TimedDocument
    {
        [DataMember] public string RootId;
    }
}
