/*
 * Three outcomes of comparing the launching Windows account with the desktop's user; the handoff
 * proceeds only on SamePlayer.
 */
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GartaRio.Launcher {
    internal enum DesktopPlayerMatch { Unknown,SamePlayer,OtherPlayer }
}
