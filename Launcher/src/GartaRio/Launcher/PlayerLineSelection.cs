/*
 * Measures connection time to each of up to three granted game routes and picks the fastest by
 * median, optionally honouring a manual choice that is persisted to a settings file. RefreshAsync
 * builds a snapshot from the source's Granted routes and reuses an earlier snapshot's readings
 * only when it came from the same source object under the same Invalidated token.
 * ConfirmAlternatesAsync re-measures chosen codes into a confirmation snapshot that WithConfirmed
 * merges back. Each snapshot stays bound to its source and token: mixing sources throws, and once
 * the token is cancelled every query throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GartaRio.Launcher;

sealed class PlayerLineSelection
{
    /// <summary>
    /// Together with invalidated, pins the snapshot to the source it was measured from; other
    /// snapshots and methods check both before mixing readings.
    /// </summary>
    readonly ICurrentPlayerLines owner;
    readonly System.Threading.CancellationToken invalidated;
    /// <summary>
    /// Set only on snapshots from ConfirmAlternatesAsync; Select then ignores readings whose
    /// Attempted is not set, and only such snapshots are accepted by WithConfirmed.
    /// </summary>
    readonly bool confirmedOnly;

    internal IReadOnlyList<LineReading> Readings { get; private set; }

    PlayerLineSelection(LineReading[] readings, ICurrentPlayerLines owner,
        System.Threading.CancellationToken invalidated, bool confirmedOnly)
    {
        Readings = Array.AsReadOnly(readings);
        this.owner = owner;
        this.invalidated = invalidated;
        this.confirmedOnly = confirmedOnly;
    }

    /// <summary>
    /// Accepts 1 to 48 ASCII letters, digits, underscores or hyphens, so "eu-west_2" passes but "eu
    /// west" fails on the space.
    /// </summary>
    static bool IsCode(string? id) =>
        !String.IsNullOrEmpty(id) && id!.Length <= 48 && id.All(c =>
            (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
            || (c >= '0' && c <= '9') || c == '_' || c == '-');

    /// <summary>
    /// Cancellation is checked again after the await so that a late result is dropped. A null
    /// sample passes through because the lifted comparison with null is false.
    /// </summary>
    static async System.Threading.Tasks.Task<TimeSpan?> SampleAsync(
        ICurrentPlayerLines source, string id, System.Threading.CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        TimeSpan? value = await source.MeasureGameConnectAsync(id, cancel).ConfigureAwait(false);
        cancel.ThrowIfCancellationRequested();
        if (value < TimeSpan.Zero)
            throw new InvalidDataException();
        return value;
    }

    static async System.Threading.Tasks.Task<LineReading> ReadThreeAsync(ICurrentPlayerLines source,
        string code, System.Threading.CancellationToken cancel)
    {
        TimeSpan?[] samples = new TimeSpan?[3];
        for (int i = 0; i < samples.Length; ++i)
            samples[i] = await SampleAsync(source, code, cancel).ConfigureAwait(false);
        return new LineReading(code, samples, true, true);
    }

    static async System.Threading.Tasks.Task<LineReading> ReadRoundAsync(
        ICurrentPlayerLines source, string code, LineReading? old,
        HashSet<string> current, bool refreshStandby, System.Threading.CancellationToken cancel)
    {
        // A code with no earlier reading gets three samples. A code in the current set gets one
        // more sample appended. Other codes are re-read three times only when refreshStandby is
        // set, and otherwise kept unchanged.
        if (old == null)
            return await ReadThreeAsync(source, code, cancel).ConfigureAwait(false);
        if (current.Contains(code))
        {
            TimeSpan? sample = await SampleAsync(source, code, cancel).ConfigureAwait(false);
            return old.Append(sample);
        }
        if (refreshStandby)
            return await ReadThreeAsync(source, code, cancel).ConfigureAwait(false);
        return old.Unchanged();
    }

    internal static Task<PlayerLineSelection> MeasureAsync(ICurrentPlayerLines source,
        System.Threading.CancellationToken cancel) =>
        RefreshAsync(source, null, null, true, cancel);

    internal static async Task<PlayerLineSelection> RefreshAsync(ICurrentPlayerLines source,
        PlayerLineSelection? prior, System.Collections.Generic.ICollection<string>? current,
        bool refreshStandby, System.Threading.CancellationToken cancel)
    {
        if (source == null)
            throw new ArgumentNullException("source");
        // Read once, so the snapshot records the exact token it was measured under.
        System.Threading.CancellationToken invalidation = source.Invalidated;
        using System.Threading.CancellationTokenSource linked =
            System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel, invalidation);
        linked.Token.ThrowIfCancellationRequested();
        IReadOnlyList<GameRoute>? rows = source.Granted;
        // An empty route list is allowed and yields a snapshot with no readings; four or more
        // routes are rejected.
        if (rows == null || rows.Count > 3) throw new InvalidDataException();
        string?[] ids = rows.Select(r => r?.Id).ToArray();
        // A single malformed or duplicate id rejects the whole set, which also keeps codes unique
        // for the lookups below.
        if (ids.Any(id => !IsCode(id)) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
            throw new InvalidDataException();
        var active = new HashSet<string>(current ?? Array.Empty<string>(), StringComparer.Ordinal);
        bool reuse = prior != null && Object.ReferenceEquals(prior.owner, source)
            && prior.invalidated == invalidation;
        var tasks = ids.Select(id => ReadRoundAsync(source, id!, reuse
            ? System.Linq.Enumerable.FirstOrDefault(prior!.Readings, r => r.Code == id) : null,
            active, refreshStandby, linked.Token));
        // All routes are measured concurrently; if any one read faults or is cancelled, the whole
        // refresh fails.
        var values = await Task.WhenAll(tasks).ConfigureAwait(false);
        linked.Token.ThrowIfCancellationRequested();
        return new PlayerLineSelection(values, source, invalidation, false);
    }

    internal async Task<PlayerLineSelection> ConfirmAlternatesAsync(ICurrentPlayerLines source,
        System.Collections.Generic.ICollection<string> ids, System.Threading.CancellationToken cancel)
    {
        // Only the snapshot's own source, still under the same token, may re-measure it.
        if (!Object.ReferenceEquals(source, this.owner) || source.Invalidated != this.invalidated)
            throw new UnauthorizedAccessException();
        var requested = new HashSet<string>(ids ?? Array.Empty<string>(), StringComparer.Ordinal);
        using System.Threading.CancellationTokenSource linked =
            System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel, this.invalidated);
        linked.Token.ThrowIfCancellationRequested();
        // Requested ids that match no reading are ignored.
        var tasks = Readings.Select(r => requested.Contains(r.Code)
            ? ReadThreeAsync(source, r.Code, linked.Token)
            : Task.FromResult(r.Unchanged()));
        var values = await Task.WhenAll(tasks).ConfigureAwait(false);
        linked.Token.ThrowIfCancellationRequested();
        return new PlayerLineSelection(values, source, this.invalidated, true);
    }

    internal PlayerLineSelection WithConfirmed(PlayerLineSelection confirmation)
    {
        if (confirmation == null || !confirmation.confirmedOnly
            || !Object.ReferenceEquals(owner, confirmation.owner)
            || invalidated != confirmation.invalidated)
            throw new UnauthorizedAccessException();
        invalidated.ThrowIfCancellationRequested();
        // Only readings with Attempted set replace the reading for the matching code; codes are
        // unique, so ToDictionary sees no duplicates.
        var updates = confirmation.Readings.Where(r => r.Attempted)
            .ToDictionary(r => r.Code, r => r, StringComparer.Ordinal);
        LineReading[] merged = Readings.Select(original =>
            updates.TryGetValue(original.Code, out LineReading result) ? result : original).ToArray();
        return new PlayerLineSelection(merged, owner, invalidated, false);
    }

    internal string? CurrentPreference(string? saved)
    {
        invalidated.ThrowIfCancellationRequested();
        // Returns saved only if it names a current reading; a null saved value always yields null.
        return Readings.Any(r => String.Equals(r.Code, saved, StringComparison.Ordinal)) ? saved : null;
    }

    internal string? Select(string? manual)
    {
        invalidated.ThrowIfCancellationRequested();
        var candidates = Readings.Where(r => r.Median != null
            && (!confirmedOnly || r.Attempted));
        string? wanted = CurrentPreference(manual);
        // In a confirmation snapshot, a manual choice that is not among the current readings
        // yields null instead of falling back to the fastest route. A normal snapshot falls back.
        if (confirmedOnly && manual != null && wanted == null)
            return null;
        if (wanted != null)
            candidates = candidates.Where(r => r.Code == wanted);
        // OrderBy is stable, so ties keep route order: medians of 40, 25 and 25 ms select the
        // second route.
        return candidates.OrderBy(r => r.Median!.Value).FirstOrDefault()?.Code;
    }

    internal void Remember(string settingsDirectory, string? manual)
    {
        invalidated.ThrowIfCancellationRequested();
        // A null choice writes an empty file, which Recall reads back as no preference.
        if (manual != null && CurrentPreference(manual) == null)
            throw new InvalidDataException();
        Directory.CreateDirectory(settingsDirectory);
        string file = Path.Combine(settingsDirectory, "selected-line.id");
        // The temporary file sits in the same directory, so Move and Replace stay on one volume.
        string temporary = Path.Combine(settingsDirectory,
            Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, manual ?? String.Empty, System.Text.Encoding.ASCII);
            if (File.Exists(file))
                File.Replace(temporary, file, null);
            else
            {
                // If another writer creates the file between the Exists check and the Move, the
                // IOException path falls back to Replace.
                try { File.Move(temporary, file); }
                catch (IOException) { if (!File.Exists(file)) throw; File.Replace(temporary, file, null); }
            }
        }
        finally
        {
            // Removes the temporary file if the write, Move or Replace failed before it was
            // consumed.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    internal string? Recall(string settingsDirectory)
    {
        invalidated.ThrowIfCancellationRequested();
        string file = Path.Combine(settingsDirectory, "selected-line.id");
        try
        {
            using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Anything longer than the 48-character code limit is treated as no preference.
            // Content that names no current reading also yields null through CurrentPreference.
            if (input.Length > 48) return null;
            using var reader = new StreamReader(input, System.Text.Encoding.ASCII, false);
            return CurrentPreference(reader.ReadToEnd());
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
}
