/*
 * Read-only view of the granted game routes, a token for when they become invalid, and a
 * connect-time measurement that may produce no value.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace GartaRio.Launcher {
    internal interface ICurrentPlayerLines {
        IReadOnlyList<GameRoute> Granted { get; }
        CancellationToken Invalidated { get; }
        Task<TimeSpan?> MeasureGameConnectAsync(string code,CancellationToken cancel);
    }
}
