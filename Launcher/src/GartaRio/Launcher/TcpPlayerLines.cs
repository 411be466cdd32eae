/*
 * Times TCP connects to game servers and returns each time as a sample, or null when no sample can
 * be taken. The constructor copies up to three verified route/endpoint pairs into two parallel
 * collections keyed by route Id. MeasureGameConnectAsync looks up a granted route and hands its
 * endpoint to MeasureAsync with a 300 ms limit. MeasureDirectAsync passes a host and port instead,
 * and MeasureAsync first resolves them through ResolveAsync under a 3000 ms limit. MeasureAsync
 * links the caller's token, the instance's invalidation token and a deadline, so any one of them
 * ends the attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ObnoVo;

namespace GartaRio.Launcher
{
    // The real per-route async connect: each sample is an actual TCP connect
    // to a distinct server. The reachable set is fixed at construction from
    // already-verified game-port endpoints, kept in the order supplied.
    internal sealed class TcpPlayerLines : ICurrentPlayerLines
    {
        // Bounds the pathological host-name case; IP literals never take the lock.
        private static int resolving;

        /// <summary>
        /// Every public measurement checks this token before and after sampling, so once it fires
        /// the instance only rejects.
        /// </summary>
        public CancellationToken Invalidated { get; private set; }

        /// <summary>
        /// Clones of the granted routes, in input order; Granted hands out further clones, so
        /// callers never hold these objects.
        /// </summary>
        private readonly List<GameRoute> routes = new List<GameRoute>();
        /// <summary>
        /// Route Id to endpoint, compared ordinally, so route Ids that differ only in letter case
        /// are different routes.
        /// </summary>
        private readonly Dictionary<string, IPEndPoint> endpoints =
            new Dictionary<string, IPEndPoint>(StringComparer.Ordinal);

        internal TcpPlayerLines(IEnumerable<KeyValuePair<GameRoute, IPEndPoint>> verified,
                                CancellationToken invalidated)
        {
            if (verified == null) throw new ArgumentNullException("verified");
            Invalidated = invalidated;   // assigned before any throw below
            invalidated.ThrowIfCancellationRequested();
            foreach (KeyValuePair<GameRoute, IPEndPoint> pair in verified)
            {
                GameRoute route = pair.Key;
                IPEndPoint ep = pair.Value;
                // Rejects the whole input at the fourth pair, a repeated Id, a missing route or
                // endpoint, or a non-positive port; pairs already added stay in an instance that
                // is never returned.
                if (routes.Count >= 3 || route == null ||
                    string.IsNullOrEmpty(route.Id) || endpoints.ContainsKey(route.Id) ||
                    ep == null || ep.Port <= 0)
                    throw new InvalidDataException();   // malformed pair or too many routes

                IPAddress address = ep.Address;
                // Builds a new IPAddress from the bytes, so the stored endpoint is independent of
                // the caller's object; IPv6 keeps its ScopeId so link-local addresses still name
                // the right interface.
                IPAddress copy = address.AddressFamily == AddressFamily.InterNetworkV6
                    ? new IPAddress(address.GetAddressBytes(), address.ScopeId)
                    : new IPAddress(address.GetAddressBytes());
                endpoints.Add(route.Id, new IPEndPoint(copy, ep.Port));
                routes.Add(Clone(route));
            }
        }

        private static GameRoute Clone(GameRoute route)
        {
            return new GameRoute { Id = route.Id, Name = route.Name, Arguments = route.Arguments };
        }

        /// <summary>
        /// Each read makes new clones, so changing a returned route cannot alter what this instance
        /// measures.
        /// </summary>
        public IReadOnlyList<GameRoute> Granted
        {
            get { return Array.AsReadOnly(routes.Select(Clone).ToArray()); }
        }

        // Null means "could not take a sample", never zero. A stale invalidation
        // and a route this instance was never granted are rejections, never samples.
        public async Task<TimeSpan?> MeasureGameConnectAsync(string code, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            Invalidated.ThrowIfCancellationRequested();
            IPEndPoint ep;
            // An unknown or null code throws instead of returning null, so it cannot be confused
            // with a failed sample.
            if (code == null || !endpoints.TryGetValue(code, out ep)) throw new UnauthorizedAccessException();
            TimeSpan? sample = await MeasureAsync(ep, null, 0, 300, cancel, Invalidated).ConfigureAwait(false);
            // Checks again after the await, so a connect that finished while either token fired is
            // discarded rather than returned.
            cancel.ThrowIfCancellationRequested();
            Invalidated.ThrowIfCancellationRequested();
            return sample;
        }

        // A one-off first-contact check against a host and port. It reuses the
        // same connect core with its own bounded limit, so a host that never
        // answers cannot hang the caller.
        internal static async Task<TimeSpan?> MeasureDirectAsync(string host, int port, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535)
                return null;
            // A direct check belongs to no instance, so nothing but the caller and the deadline
            // can stop it.
            TimeSpan? sample = await MeasureAsync(null, host, port, 3000,
                                                  cancel, CancellationToken.None).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            return sample;
        }

        private static async Task<IPAddress> ResolveAsync(string host, CancellationToken stop)
        {
            IPAddress parsed;
            // IP literals skip DNS entirely; an IPv6 literal yields null because only IPv4 is
            // measured here.
            if (IPAddress.TryParse(host, out parsed))
                return parsed.AddressFamily == AddressFamily.InterNetwork ? parsed : null;

            // Only one host-name lookup runs at a time; a second caller gets null at once rather
            // than waiting.
            if (Uri.CheckHostName(host) != UriHostNameType.Dns ||
                Interlocked.CompareExchange(ref resolving, 1, 0) != 0)
                return null;

            Task<IPAddress> lookup = Task.Run(() =>
            {
                try
                {
                    // The flag is cleared in finally even on this early exit, so a cancelled
                    // lookup does not block later ones.
                    if (stop.IsCancellationRequested) return null;
                    return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch (SocketException) { return null; }
                catch (ArgumentException) { return null; }
                finally { Interlocked.Exchange(ref resolving, 0); }
            });

            // Turns the token into a task so the blocking lookup can be abandoned; an abandoned
            // lookup keeps running and holds the flag until it ends.
            var stopped = new TaskCompletionSource<bool>();
            var registration = stop.Register(() => stopped.TrySetResult(true));
            try
            {
                Task first = await Task.WhenAny(lookup, stopped.Task).ConfigureAwait(false);
                return first == lookup ? await lookup.ConfigureAwait(false) : null;
            }
            finally { registration.Dispose(); }
        }

        // Count TCP Establish + Connect only.
        private static async Task<TimeSpan?> MeasureAsync(IPEndPoint ep, string host, int port,
                                                          int limit, CancellationToken cancel,
                                                          CancellationToken invalidated)
        {
            using (var deadline = new CancellationTokenSource())
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel, invalidated, deadline.Token))
            {
                var clock = Stopwatch.StartNew();
                // Started after the clock so the limit and the measured time count from the same
                // moment.
                deadline.CancelAfter(limit);

                if (ep == null)
                {
                    IPAddress resolved = await ResolveAsync(host, stop.Token).ConfigureAwait(false);
                    if (resolved == null) return null;
                    ep = new IPEndPoint(resolved, port);
                }

                TimeSpan at = TimeSpan.Zero;
                TimeSpan end;
                try
                {
                    using (var socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                    using (stop.Token.Register(socket.Close))
                    {
                        if (stop.IsCancellationRequested || clock.ElapsedMilliseconds >= limit) return null;
                        // For an endpoint the sample includes socket setup from clock start; for a
                        // host it starts here, excluding DNS time.
                        at = host == null ? TimeSpan.Zero : clock.Elapsed;
                        Func<AsyncCallback, object, IAsyncResult> begin = (callback, state) => socket.BeginConnect(ep, callback, state);
                        await Task.Factory.FromAsync(begin, socket.EndConnect, null).ConfigureAwait(false);
                        end = clock.Elapsed;
                        // A connect that lands at or after the limit, for example at 300 ms with a
                        // 300 ms limit, falls through to null.
                        if (!stop.IsCancellationRequested && end.TotalMilliseconds < limit) return end - at;
                    }
                }
                catch (SocketException) { return null; }
                catch (ObjectDisposedException) { return null; }
                catch (InvalidOperationException) { if (!stop.IsCancellationRequested) throw; return null; }

                return null;
            }
        }
    }
}
