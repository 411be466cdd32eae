/*
 * Builds the launcher policy from one of two built-in key sets chosen by the recovery flag, each a
 * base64 modulus paired with a pin string. Policy copies the approved routes into an ordinal-keyed
 * dictionary and calls Validate before returning, so any rejection surfaces as an exception from
 * Policy itself.
 */
using System.Collections.Generic;

namespace GartaRio.Launcher
{
    static class BridgeTrust
    {
        /// <summary>
        /// Pins and moduli pair by name, PrimaryPin with Primary and RecoveryPin with Recovery; the
        /// pins are internal constants, while the moduli stay private to this class.
        /// </summary>
        internal const string PrimaryPin =
            "f5369a919aff559f28d5b9f4c1b15856991eeeb010f2591b6af13eb730da42e5";
        internal const string RecoveryPin =
            "bc75f7b01ebc7f32be87d17b847d16315d90c2a0578a041896acf690b66d4e99";
        const string Primary =
            "s3a4xxx6IM9AKmpH7gk1vbIo0OXu7aZtSfIbVph8afGz58tylhTOMZ2BvfrdxVuz9JKHqkFUnP0GpUoVS0AtwCzy37Lnz0yiN8Lne75j+kCdds8Dl/3I8s7El563LsDpRdAfAsmkAHSiCuU0UI2bEMUpFsqLxTnB4htlzxAjNF2aAYinJpRDAdrfFAooat/pNZTBL/nypz/BFntyMqCyqkYrMiehT7H6QTrmE0vhqsb/2B4AIaJzCuVImMuVTiNjXBfnkwAduuCNJ28/EkfSDX7fD3tgagW6YIeJ7qpVt9fpIrG9Ypk17hMvQZ6DOmPfsX7hKSlFBK8Kll3AwzqhJA08+60NxEdgRbeqnAcZmps60Jes1aNBIjs0NR/CxWgy7pJ4wtFIRV1tR1F3f6QI4/uUlSgZR/pfmDuQXtKrCGRUI2JFkE1235OO49MDUKZx56Q4JA814EA5Tbl6LJP+VrCe0qddc7On5zy9Jn6GCfm1LUsr4Vy0pkNBZOD9t9qh";
        const string Recovery =
            "1J1AhPt9rtZYf8mkaecOpE+YD51FaFakmNbQVCa5UmacGzBLW9+UqBMj6D5TkE4H41rypYgWW3LUEpXeDMehEi3Y/tK+8TvOH2LxUrH4E0NFPEMLOXy4pNwIXBK+dWlZWGU+uU5yeQc863NQo9YrG6LeCvhxDTaIe8qmfZcc5UacWa2PAwo8dmA8J8uu5QH/pl4pYeMnFg1YrqdZnhdSKu0D2mMs1WVmYKOYn+uamvVQlxK1wVb+FyXTfeYNuglap7lrkcvi77Ycr/8u4z0RUYCgUimvifBCaTp6ysh2ucCUVwou5WAqZ9KLaTWVgTL1ukVmC7gezrBB1JuW6ih5dYKv5qzWO8oJWDtJeWRAPM9UyD0Qx3gwcx9P3Z3pqigfLKna/JjrRmhtr1IMJ03D8ebV3XxAHFpCCdTGaM3vElXthp5ZRdqd7pmUD1fo6O2VjCJ3OnyAL503aV3LfYL9WtgCnuDxyvd12x+9aGIoSImShLaZiFJGfsKbsFlcluEl";

        internal static LauncherPolicy Policy(bool recovery,
            IDictionary<string, string> approvedRoutes)
        {
            // The route map is copied, so later changes to the caller's dictionary do not reach
            // the policy, and keys compare by exact, case-sensitive ordinal text. GraphicsProfile
            // and the exponent are the same for both key sets.
            var policy = new LauncherPolicy
            {
                GraphicsProfile = "compat",
                ModulusBase64 = recovery ? Recovery : Primary,
                KeyPin = recovery ? RecoveryPin : PrimaryPin,
                ExponentBase64 = "AQAB",
                RouteArguments = new Dictionary<string, string>(
                    approvedRoutes, System.StringComparer.Ordinal)
            };
            policy.Validate();
            return policy;
        }
    }
}
