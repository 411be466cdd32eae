/*
 * Downloads update files from one fixed HTTP origin and checks each response strictly before
 * anything is used. The public methods validate their arguments and pass to GetAsync, which sets a
 * timeout that grows with size and runs the blocking Fetch on the thread pool under a linked
 * token. Fetch rejects redirects, encodings and wrong lengths, then Copy streams the body while
 * hashing it. Without a hash (the index) the body is buffered with only a length bound; with a
 * hash, the exact length and SHA-256 must match. Cancellation by the caller always wins over the
 * timeout when both apply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GartaRio.Launcher
{
    internal static class BridgeHttp
    {
        /// <summary>
        /// Every request path is appended to this base, and Fetch refuses redirects, so data can
        /// only come from URLs under it.
        /// </summary>
        private const string Origin = "https://download.example/updates/";

        /// <summary>
        /// The index has no known hash, so GetAsync gives it the fixed 10 second timeout and
        /// accepts any length from 1 to SmallLimit.
        /// </summary>
        internal static Task<byte[]> IndexAsync(bool qa, CancellationToken cancel)
        {
            return GetAsync(qa ? "qa/index.json" : "pc/index.json", null, BridgeSignatures.SmallLimit, null, null, cancel);
        }

        /// <summary>
        /// The hash doubles as the file name and the expected SHA-256, and size must match
        /// Content-Length exactly.
        /// </summary>
        internal static Task<byte[]> ManifestAsync(string hash, int size, CancellationToken cancel)
        {
            if (!BridgeSignatures.Digest(hash) || size <= 0 || size > BridgeSignatures.GameLimit)
                throw new InvalidDataException("更新清單規格不符。");
            return GetAsync("manifests/" + hash + ".json", hash, size, null, null, cancel);
        }

        /// <summary>
        /// Fetches both manifests at once under a shared linked token; the returned array holds the
        /// game manifest first and the launcher manifest second, following the WhenAll order.
        /// </summary>
        internal static async Task<byte[][]> PairAsync(UpdateIndex index, CancellationToken cancel)
        {
            CancellationTokenSource cts;
            Task<byte[]> launcherTask, gameTask;
            using (cts = CancellationTokenSource.CreateLinkedTokenSource(new [] { cancel }))
            {
                launcherTask = null;
                gameTask = null;
                try
                {
                    launcherTask = ManifestAsync(index.LauncherSha256, index.LauncherSize, cts.Token);
                    gameTask = ManifestAsync(index.GameSha256, index.GameSize, cts.Token);
                    // Awaiting whichever task finishes first makes an early failure throw here at
                    // once, rather than waiting for the other download to finish.
                    await (await Task.WhenAny(launcherTask, gameTask).ConfigureAwait(false)).ConfigureAwait(false);
                    var result = await Task.WhenAll(gameTask, launcherTask).ConfigureAwait(false);
                    cancel.ThrowIfCancellationRequested();
                    return result;
                }
                catch
                {
                    // Cancelling the linked source stops the sibling download; ObserveFault keeps
                    // its later exception from going unobserved.
                    cts.Cancel();
                    if (launcherTask != null) ObserveFault(launcherTask);
                    if (gameTask != null) ObserveFault(gameTask);
                    // If the caller cancelled, this surfaces as cancellation instead of whatever
                    // error the aborted request produced.
                    cancel.ThrowIfCancellationRequested();
                    throw;
                }
            }
        }

        /// <summary>
        /// Streams one object into output instead of buffering it, reporting the running byte count
        /// to progress; a size of zero is allowed and then requires an empty body whose hash
        /// matches.
        /// </summary>
        internal static Task ObjectAsync(string hash, long size, Stream output, IProgress<long> progress,
            CancellationToken cancel)
        {
            if (!BridgeSignatures.Digest(hash) || size < 0 || size > 8589934592L)
                throw new InvalidDataException("更新檔案規格不符。");
            // A seekable stream must be at position 0 and empty; a non-seekable stream is accepted
            // as long as it can be written.
            if (output == null || !output.CanWrite || output.CanSeek && (output.Position != 0 || output.Length != 0))
                throw new ArgumentException("請使用空白的暫存檔。", "output");
            return GetAsync("objects/" + hash, hash, size, output, progress, cancel);
        }

        private static async Task<byte[]> GetAsync(string path, string hash, long size, Stream output,
            IProgress<long> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // Hashed downloads get 30 s plus 1 s per 51200 bytes, capped at one hour; for example,
            // 5,120,000 bytes gives 30000 + 100000 = 130000 ms.
            int ms = hash == null ? 10000 : (int)Math.Min(3600000L, 30000 + size * 1000 / 51200);
            var watch = Stopwatch.StartNew();
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(new [] { cancel }))
            {
                cts.CancelAfter(ms);
                var token = cts.Token;
                // Completed by the token registration below when the caller cancels or the timeout
                // fires, so a streaming download can be abandoned without waiting for Fetch to
                // return.
                var interrupted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (token.Register(() => interrupted.TrySetResult(true)))
                {
                    Task<byte[]> work = Task.Run(() => Fetch(path, hash, size, output, progress, ms, token), token);
                    try
                    {
                        if (output != null)
                        {
                            // Only streamed downloads race the interruption; if it wins, the
                            // still-running work is observed and the cancellation is thrown here.
                            var first = await Task.WhenAny(work, interrupted.Task).ConfigureAwait(false);
                            if (!object.ReferenceEquals(first, work))
                            {
                                ObserveFault(work);
                                token.ThrowIfCancellationRequested();
                            }
                        }
                        var data = await work.ConfigureAwait(false);
                        cancel.ThrowIfCancellationRequested();
                        // Data that arrives after the deadline is still rejected as a timeout,
                        // even if the request itself completed.
                        if (token.IsCancellationRequested || watch.ElapsedMilliseconds >= ms)
                            throw new TimeoutException("下載更新逾時。");
                        return data;
                    }
                    catch (Exception)
                    {
                        // Any failure is reported as caller cancellation first, then as a timeout
                        // if the linked token fired, and otherwise passed on unchanged.
                        cancel.ThrowIfCancellationRequested();
                        if (token.IsCancellationRequested) throw new TimeoutException("下載更新逾時。");
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Attaches a continuation that marks every inner exception as handled, so a faulted task
        /// nobody awaits raises no unobserved-exception event.
        /// </summary>
        private static void ObserveFault(Task task)
        {
            task.ContinueWith(t =>
            {
                t.Exception.Handle(e => true);
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        private static byte[] Fetch(string path, string hash, long size, Stream output,
            IProgress<long> progress, int ms, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var request = WebRequest.CreateHttp(Origin + path);
            // Proxy, credentials, cookies, redirects, decompression and caching are all turned
            // off, so the bytes checked are exactly what the origin sent.
            request.Proxy = null;
            request.UseDefaultCredentials = false;
            request.Credentials = null;
            request.CookieContainer = null;
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            request.Timeout = ms;
            request.ReadWriteTimeout = Math.Min(ms, 30000);
            // Abort is queued to the thread pool so the cancelling thread does not run it inline
            // inside Cancel or CancelAfter.
            using (token.Register(() => ThreadPool.QueueUserWorkItem(_ => request.Abort())))
            {
                token.ThrowIfCancellationRequested();
                HttpWebResponse response, errorResponse;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException error)
                {
                    errorResponse = error.Response as HttpWebResponse;
                    try
                    {
                        // Only 404 and 410 become MissingUpdateFileException; every other
                        // WebException is rethrown after its response is closed.
                        if (errorResponse != null &&
                            (errorResponse.StatusCode == HttpStatusCode.NotFound ||
                             errorResponse.StatusCode == HttpStatusCode.Gone))
                        {
                            throw new MissingUpdateFileException();
                        }
                    }
                    finally { if (error.Response != null) error.Response.Close(); }
                    throw;
                }
                using (response)
                {
                    token.ThrowIfCancellationRequested();
                    long length = response.ContentLength;
                    // A missing Content-Length reads as -1 and is rejected in both branches, while
                    // the ResponseUri and encoding checks ensure the body is the plain resource
                    // that was asked for.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        response.ResponseUri != request.RequestUri ||
                        !string.IsNullOrEmpty(response.ContentEncoding) ||
                        !string.IsNullOrEmpty(response.Headers[HttpResponseHeader.TransferEncoding]) ||
                        (hash == null ? length <= 0 || length > size : length != size))
                    {
                        throw new InvalidDataException("更新站回應格式或長度不符。");
                    }
                    // In-memory results use an array of exactly the announced length; the fixed
                    // MemoryStream over it cannot grow.
                    var data = output == null ? new byte[(int)length] : null;
                    using (var input = response.GetResponseStream())
                    using (var buffer = data == null ? null : new MemoryStream(data, true))
                        Copy(input, output ?? buffer, length, hash, progress, token);
                    return data;
                }
            }
        }

        /// <summary>
        /// Reads exactly length bytes in chunks of at most 64 KiB, hashing and writing each chunk
        /// before reporting the cumulative count.
        /// </summary>
        private static void Copy(Stream input, Stream output, long length, string hash, IProgress<long> progress,
            CancellationToken token)
        {
            var buffer = new byte[65536];
            using (var sha = SHA256.Create())
            {
                long copied = 0;
                while (copied < length)
                {
                    token.ThrowIfCancellationRequested();
                    int count = input.Read(buffer, 0, (int)Math.Min(buffer.LongLength, length - copied));
                    // A zero-byte read before length is reached means the body ended early.
                    if (count == 0) throw new EndOfStreamException("更新內容不完整。");
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, count, buffer, 0);
                    output.Write(buffer, 0, count);
                    copied += count;
                    if (progress != null) progress.Report(copied);
                }
                token.ThrowIfCancellationRequested();
                // One more byte after the announced length means the body is longer than declared.
                if (input.ReadByte() != -1) throw new InvalidDataException("更新內容過長。");
                sha.TransformFinalBlock(buffer, 0, 0);
                // With a null hash the digest is still computed but never compared.
                if (hash != null && Hash.Hex(sha.Hash) != hash)
                    throw new InvalidDataException("更新檔案雜湊不符。");
            }
        }
    }
}
