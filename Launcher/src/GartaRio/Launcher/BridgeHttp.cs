/*
 * Downloads update data from one fixed HTTP origin: an index, two manifests named by their SHA-256
 * digest, and object files streamed into a caller's empty stream. Each entry point validates its
 * arguments and passes a relative path to GetAsync, which sets a size-based deadline, runs the
 * blocking Fetch on the thread pool and turns deadline expiry into TimeoutException. Fetch accepts
 * only a plain 200 response of the expected length, and Copy hashes every byte it writes so that a
 * digest mismatch fails the download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GartaRio.Launcher
{
    internal static class BridgeHttp
    {
        const string Origin = "https://download.example/updates/";
        internal static Task<byte[]> IndexAsync(bool qa, CancellationToken cancel)
        {
            // With no known digest, GetAsync uses the short fixed deadline and Fetch accepts any
            // length from 1 to SmallLimit.
            return GetAsync(qa ? "qa/index.json" : "pc/index.json", null, BridgeSignatures.SmallLimit, null, null, cancel);
        }
        internal static Task<byte[]> ManifestAsync(string hash, int size, CancellationToken cancel)
        {
            // The digest is also the file name, and Copy checks the downloaded bytes against it.
            if (!BridgeSignatures.Digest(hash) || size <= 0 || size > BridgeSignatures.GameLimit)
                throw new InvalidDataException("更新清單規格不符。");
            return GetAsync("manifests/" + hash + ".json", hash, size, null, null, cancel);
        }
        internal static async Task<byte[][]> PairAsync(UpdateIndex index, CancellationToken cancel)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(new[] { cancel });
            Task<byte[]> launcher = null, game = null;
            try
            {
                launcher = ManifestAsync(index.LauncherSha256, index.LauncherSize, linked.Token);
                game = ManifestAsync(index.GameSha256, index.GameSize, linked.Token);
                // Awaiting the first finisher surfaces an early failure without waiting for the
                // slower download.
                var first = await Task.WhenAny(launcher, game).ConfigureAwait(false);
                await first.ConfigureAwait(false);
                // Results keep argument order: values[0] is the game manifest and values[1] the
                // launcher manifest.
                var values = await Task.WhenAll(game, launcher).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                return values;
            }
            catch
            {
                // Cancel the sibling download and observe both faults; the caller's cancellation
                // is reported ahead of the download error.
                linked.Cancel();
                if (launcher != null) ObserveFault(launcher);
                if (game != null) ObserveFault(game);
                cancel.ThrowIfCancellationRequested();
                throw;
            }
        }
        internal static Task ObjectAsync(string hash, long size, Stream output, IProgress<long> progress, CancellationToken cancel)
        {
            if (!BridgeSignatures.Digest(hash) || size < 0 || size > 8589934592L)
                throw new InvalidDataException("更新檔案規格不符。");
            // A seekable output must be empty and at position 0; a non-seekable one cannot be
            // checked and is accepted.
            if (output == null || !output.CanWrite || output.CanSeek && (output.Position != 0 || output.Length != 0))
                throw new ArgumentException("請使用空白的暫存檔。", nameof(output));
            return GetAsync("objects/" + hash, hash, size, output, progress, cancel);
        }
        static async Task<byte[]> GetAsync(string path, string hash, long size, Stream output, IProgress<long> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // The deadline is 10 s for the index; otherwise it is 30 s plus 1 s per 51200 bytes,
            // capped at one hour, so 5,120,000 bytes gives 30000 + 100000 = 130000 ms.
            int ms = hash == null ? 10000 : (int)Math.Min(3600000, 30000 + size * 1000 / 51200);
            var clock = Stopwatch.StartNew();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(new[] { cancel });
            linked.CancelAfter(ms);
            var token = linked.Token;
            var interrupted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var watchdog = token.Register(() => interrupted.TrySetResult(true));
            var fetch = Task.Run(() => Fetch(path, hash, size, output, progress, ms, token), token);
            try
            {
                if (output != null)
                {
                    // For streamed objects the wait ends as soon as the token fires, even if the
                    // worker thread is still blocked in a read.
                    var finished = await Task.WhenAny(fetch, interrupted.Task).ConfigureAwait(false);
                    if (!ReferenceEquals(finished, fetch))
                    {
                        ObserveFault(fetch);
                        token.ThrowIfCancellationRequested();
                    }
                }
                byte[] result = await fetch.ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                // A result that arrives after the deadline is still rejected as a timeout.
                if (token.IsCancellationRequested || clock.ElapsedMilliseconds >= ms) throw new TimeoutException("下載更新逾時。");
                return result;
            }
            catch (Exception)
            {
                // Caller cancellation wins; otherwise a fired linked token means the deadline
                // passed.
                cancel.ThrowIfCancellationRequested();
                if (token.IsCancellationRequested) throw new TimeoutException("下載更新逾時。");
                throw;
            }
        }
        static void ObserveFault(Task task)
        {
            // Handles the faulted task's exception so it is not raised as an unobserved task
            // exception.
            task.ContinueWith(t => { t.Exception.Handle(_ => true); }, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
        static byte[] Fetch(string path, string hash, long size, Stream output, IProgress<long> progress, int ms, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var request = WebRequest.CreateHttp(Origin + path);
            // The settings use no proxy, credentials, cookies, redirects, decompression or cache,
            // so the bytes come straight from the origin.
            request.Proxy = null;
            request.UseDefaultCredentials = false;
            request.Credentials = null;
            request.CookieContainer = null;
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            request.Timeout = ms;
            request.ReadWriteTimeout = Math.Min(ms, 30000);
            // Abort runs on a pool thread rather than inside the thread that triggers
            // cancellation.
            Action abort = () => ThreadPool.QueueUserWorkItem(_ => request.Abort());
            using (token.Register(abort))
            {
                token.ThrowIfCancellationRequested();
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException error)
                {
                    var failed = error.Response as HttpWebResponse;
                    try
                    {
                        // 404 and 410 become MissingUpdateFileException; other failures are
                        // rethrown after the error response is closed.
                        if (failed != null && (failed.StatusCode == HttpStatusCode.NotFound || failed.StatusCode == HttpStatusCode.Gone))
                            throw new MissingUpdateFileException();
                    }
                    finally { error.Response?.Close(); }
                    throw;
                }
                using (response)
                {
                    token.ThrowIfCancellationRequested();
                    var length = response.ContentLength;
                    // ContentLength is -1 when unknown, which fails both checks; with a digest it
                    // must equal size, and without one it must lie in 1..size.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        response.ResponseUri != request.RequestUri ||
                        !string.IsNullOrEmpty(response.ContentEncoding) ||
                        !string.IsNullOrEmpty(response.Headers[HttpResponseHeader.TransferEncoding]) ||
                        (hash == null ? length <= 0 || length > size : length != size))
                        throw new InvalidDataException("更新站回應格式或長度不符。");
                    // Without an output, the body fills an array of exactly the checked length,
                    // which is returned; with an output, null is returned.
                    var body = output == null ? new byte[(int)length] : null;
                    using (var source = response.GetResponseStream())
                    using (var target = body == null ? null : new MemoryStream(body, true)) Copy(source, output ?? target, length, hash, progress, token);
                    return body;
                }
            }
        }
        static void Copy(Stream input, Stream output, long length, string hash, IProgress<long> progress, CancellationToken token)
        {
            var buffer = new byte[65536];
            using (var sha = SHA256.Create())
            {
                long total = 0;
                while (total < length)
                {
                    token.ThrowIfCancellationRequested();
                    // The loop never asks for more than the bytes still expected, so it stops
                    // exactly at length.
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length - total));
                    if (read == 0) throw new EndOfStreamException("更新內容不完整。");
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                    output.Write(buffer, 0, read);
                    total += read;
                    if (progress != null) progress.Report(total);
                }
                token.ThrowIfCancellationRequested();
                // Any byte after the expected length means the body is longer than declared.
                if (input.ReadByte() != -1) throw new InvalidDataException("更新內容過長。");
                sha.TransformFinalBlock(buffer, 0, 0);
                // For the index (no digest) the hash is computed but not compared.
                if (hash != null && Hash.Hex(sha.Hash) != hash) throw new InvalidDataException("更新檔案雜湊不符。");
            }
        }
    }
}
