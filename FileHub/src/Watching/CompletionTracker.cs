namespace FileHub.Watching;

/// <summary>
/// Emits a candidate only after its size and last-write time have remained unchanged for
/// the full settle window.
/// </summary>
public sealed class CompletionTracker
{
    /// <summary>
    /// Removes candidates that are absent from a scan, but only those last observed at or
    /// before <paramref name="scanStartMark"/>, so observations made during the scan are kept.
    /// </summary>
    public void PruneMissing(IEnumerable<string> presentRelativePaths, long scanStartMark)
    {
        // Ordinal comparison: a file that now differs only in case counts as absent under its old
        // spelling.
        var present = new HashSet<string>(presentRelativePaths, StringComparer.Ordinal);
        lock (_candidates)
        {
            // Candidates observed after the scan began are kept, since the scan may have listed
            // the directory before they appeared.
            var missing = _candidates
                .Where(kv => kv.Value.ObservedAt <= scanStartMark && !present.Contains(kv.Key))
                .Select(kv => kv.Key)
                .ToList();
            foreach (var path in missing)
            {
                _candidates.Remove(path);
                RemoveSpelling(path);
            }
        }
    }
    private readonly Dictionary<string, Candidate> _candidates = new(StringComparer.Ordinal);

    /// <summary>
    /// Case-insensitive index mapping an identity to every <i>spelling</i> of it currently
    /// present in <c>_candidates</c>. Inserting a new spelling under an existing identity
    /// shadows all spellings already there.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _spellings = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adds a relative path under its case-insensitive identity; every prior member of an
    /// existing identity is shadowed at the inserting observation's mark.
    /// Inside the tracker lock.
    /// </summary>
    private void AddSpelling(string relativePath, long observedAt)
    {
        // Lookup is case-insensitive, so A.txt finds the set that already holds a.txt.
        if (!_spellings.TryGetValue(relativePath, out var spellings))
        {
            _spellings[relativePath] = new HashSet<string> { relativePath };
            return;
        }
        foreach (var priorSpelling in spellings)
        {
            // Every earlier spelling loses confirmation until it is observed again, so after a
            // case-only rename only the new spelling can become ready.
            _candidates[priorSpelling].ShadowedAt = observedAt;
        }
        spellings.Add(relativePath);
    }

    /// <summary>
    /// Removes a relative path from its identity's spelling set, dropping an emptied set.
    /// Inside the tracker lock.
    /// </summary>
    private void RemoveSpelling(string relativePath)
    {
        // Callers remove a key that is present in _candidates, so the member set exists
        // and contains it.
        var spellings = _spellings[relativePath];
        spellings.Remove(relativePath);
        if (spellings.Count == 0)
        {
            // An empty set is dropped so a later spelling starts a fresh identity and shadows
            // nothing.
            _spellings.Remove(relativePath);
        }
    }

    /// <summary>
    /// Monotonic count of observations: each <see cref="Observe"/> stamps its candidate
    /// with the next count, and a reconciliation scan captures <see cref="ObservationMark"/>
    /// where it began, so a live observation racing the enumeration is never
    /// pruned against its absence.
    /// </summary>
    private long _observationCount;

    /// <summary>The current observation count; see <see cref="_observationCount"/>.</summary>
    public long ObservationMark
    {
        get { lock (_candidates) return _observationCount; }
    }

    public void Observe(string relativePath, long sizeBytes, DateTimeOffset createdUtc,
        DateTimeOffset modifiedUtc, DateTimeOffset now)
    {
        lock (_candidates)
        {
            // The count increases on every call, including repeats of unchanged files, so
            // ObservedAt orders observations against scan marks.
            var observedAt = ++_observationCount;
            if (!_candidates.TryGetValue(relativePath, out var candidate))
            {
                _candidates[relativePath] = new Candidate
                {
                    SizeBytes = sizeBytes,
                    CreatedUtc = createdUtc,
                    ModifiedUtc = modifiedUtc,
                    LastChangeAt = now,
                    ObservedAt = observedAt,
                };
                AddSpelling(relativePath, observedAt);
                return;
            }

            candidate.ObservedAt = observedAt;
            // A changed size or write time restarts the settle window and allows another
            // evaluation; a change to the creation time alone does not.
            if (candidate.SizeBytes != sizeBytes || candidate.ModifiedUtc != modifiedUtc)
            {
                candidate.SizeBytes = sizeBytes;
                candidate.ModifiedUtc = modifiedUtc;
                candidate.LastChangeAt = now;
                candidate.Evaluated = false;
            }
            // Creation time is refreshed without restarting the settle window.
            candidate.CreatedUtc = createdUtc;
        }
    }

    /// <summary>
    /// Clears a candidate's emitted signature when it matches the given size and
    /// modification time, so the unchanged file can be emitted again.
    /// </summary>
    public void ResetEmitted(string relativePath, long sizeBytes, DateTimeOffset modifiedUtc)
    {
        lock (_candidates)
        {
            if (!_candidates.TryGetValue(relativePath, out var candidate)) return;
            if (candidate.Emitted is { } emitted &&
                emitted.SizeBytes == sizeBytes &&
                emitted.ModifiedUtc == modifiedUtc)
            {
                // Clearing the signature lets the next TakeReady emit this file again with no
                // content change.
                candidate.Emitted = null;
            }
        }
    }

    /// <summary>
    /// Earliest settle deadline among unevaluated, not emitted candidates with a current
    /// spelling; <c>null</c> when none.
    /// </summary>
    public DateTimeOffset? NextEvaluationDue(TimeSpan settle)
    {
        lock (_candidates)
        {
            DateTimeOffset? earliest = null;
            foreach (var candidate in _candidates.Values)
            {
                // Evaluated candidates are left out; an unreadable one is not due again until it
                // changes, though TakeReady still retries it.
                if (candidate.Evaluated || IsEmitted(candidate) || !candidate.IsConfirmed)
                {
                    continue;
                }

                // For example, a last change at 10:00:00 with a 5 s settle is due at 10:00:05.
                var due = candidate.LastChangeAt + settle;
                if (earliest is null || due < earliest.Value)
                {
                    earliest = due;
                }
            }
            return earliest;
        }
    }

    /// <summary>
    /// Returns the candidates that have settled and are readable, marking them emitted.
    /// </summary>
    /// <remarks>
    /// <c>isReadable</c> runs outside the lock on a snapshot; each candidate is then
    /// revalidated by identity, size, modification time and last change before it is
    /// marked evaluated and, when readable, emitted.
    /// </remarks>
    public IReadOnlyList<(string RelativePath, long SizeBytes, DateTimeOffset CreatedUtc, DateTimeOffset ModifiedUtc)> TakeReady(
        DateTimeOffset now, TimeSpan settle, Func<string, bool> isReadable)
    {
        var ready = new List<(string, long, DateTimeOffset, DateTimeOffset)>();
        var snapshots = new List<(string RelativePath, Candidate Candidate, long SizeBytes, DateTimeOffset ModifiedUtc, DateTimeOffset LastChangeAt)>();
        lock (_candidates)
        {
            foreach (var (relativePath, candidate) in _candidates)
            {
                // Evaluated is not checked here, so a settled but unreadable file is retried on
                // every pass.
                if (IsEmitted(candidate) || !candidate.IsConfirmed || now - candidate.LastChangeAt < settle)
                {
                    continue;
                }
                snapshots.Add((relativePath, candidate, candidate.SizeBytes, candidate.ModifiedUtc, candidate.LastChangeAt));
            }
        }
        foreach (var snapshot in snapshots)
        {
            // The readability probe may touch the file system and is called without the lock held.
            var readable = isReadable(snapshot.RelativePath);
            lock (_candidates)
            {
                // Any change during the probe, such as a removal, re-add, write or new spelling,
                // discards this result; the new state gets its own settle window.
                if (!_candidates.TryGetValue(snapshot.RelativePath, out var current)
                    || !ReferenceEquals(current, snapshot.Candidate)
                    || current.SizeBytes != snapshot.SizeBytes
                    || current.ModifiedUtc != snapshot.ModifiedUtc
                    || current.LastChangeAt != snapshot.LastChangeAt
                    || IsEmitted(current) || !current.IsConfirmed)
                {
                    continue;
                }
                // Evaluated is set for unreadable files as well, which stops them driving
                // NextEvaluationDue until they change.
                current.Evaluated = true;
                if (readable)
                {
                    // Record the emitted stability signature.
                    current.Emitted = (current.SizeBytes, current.ModifiedUtc);
                    // Creation time comes from the current candidate, because Observe can change
                    // it without changing the snapshot fields.
                    ready.Add((snapshot.RelativePath, snapshot.SizeBytes, current.CreatedUtc, snapshot.ModifiedUtc));
                }
                // Unreadable candidates stay pending and are checked again on a later pass.
            }
        }
        return ready;
    }

    /// <summary>Whether a candidate's latest emitted stability signature is current.</summary>
    private static bool IsEmitted(Candidate candidate) => candidate.Emitted is { } emitted &&
        emitted.SizeBytes == candidate.SizeBytes && emitted.ModifiedUtc == candidate.ModifiedUtc;

    private sealed class Candidate
    {
        public long SizeBytes;
        public DateTimeOffset CreatedUtc;
        public DateTimeOffset ModifiedUtc;
        public DateTimeOffset LastChangeAt;
        public (long SizeBytes, DateTimeOffset ModifiedUtc)? Emitted;
        public bool Evaluated;
        /// <summary>
        /// The <see cref="_observationCount"/> mark of the most recent observation for this
        /// path. Reconciliation removes candidates missing from a scan only when
        /// <c>ObservedAt</c> is at or below that scan's start mark.
        /// </summary>
        public long ObservedAt;

        /// <summary>
        /// The <see cref="_observationCount"/> mark at which another spelling of this
        /// identity was last inserted; <c>0</c> when never shadowed.
        /// </summary>
        public long ShadowedAt;

        /// <summary>Current spelling: observed after its latest shadowing.</summary>
        public bool IsConfirmed => ObservedAt > ShadowedAt;
    }
}
