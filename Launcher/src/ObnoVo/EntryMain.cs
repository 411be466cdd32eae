/*
 * Starts the program by opening a BridgeRoot and passing it, with a verifier, to BridgeEntry.Run,
 * whose result becomes the exit code; any exception instead returns BridgeBuild.Failure's result.
 */
using System;
using System.Windows;
using GartaRio.Launcher;

namespace ObnoVo
{
    internal static class EntryMain
    {
        [STAThread]
        private static int Main()
        {
            // Set before the try so the failure path still has a directory if OpenSelf throws.
            string programDir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                using (BridgeRoot root = BridgeRoot.OpenSelf(true))
                {
                    // Once the root opens, failures report root.Root instead of the base
                    // directory.
                    programDir = root.Root;
                    return BridgeEntry.Run(root, BridgeBuild.Verifier());
                }
            }
            catch (Exception)
            {
                return BridgeBuild.Failure(programDir);
            }
        }
    }
}
