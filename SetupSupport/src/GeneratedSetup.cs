/*
 * Holds the expected launcher, payload and archive hashes and the release sequence number that
 * Main passes to preflight and Install, which compare them against the bundle's contents.
 */
namespace GartaRio.Launcher
{
    internal static class GeneratedSetup
    {
        internal const string EntrySha256 =
            "80d435f8dee47bbc6e147e60e3f12d30ec9d6f02c48e47416d4ec9d5177c1cfc";
        internal const string PayloadSha256 =
            "c9aed102593d52e853cba2d98857d291a8e86bd8165d59e4046bd76118c52b41";
        internal const long Sequence = 2026120904L;
        internal const string ArchiveSha256 =
            "086bcbbe6531ceb74740d55b8539973086f9e2713bb2a5d52016ac31c13ba5c1";
    }
}
