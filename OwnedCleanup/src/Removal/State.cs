/*
 * Holds a release id, a payload SHA-256 and a sequence number; all three are required, so JSON
 * missing any of them fails to deserialize.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using GartaRio.Launcher;

namespace GartaRio.Removal
{
    [DataContract]
    internal sealed class State
    {
        [DataMember(IsRequired = true)] public string ReleaseId;
        [DataMember(IsRequired = true)] public string PayloadSha256;
        [DataMember(IsRequired = true)] public long Sequence;
    }
}
