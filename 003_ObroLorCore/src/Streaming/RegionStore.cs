/*
 * Keeps generated terrain regions keyed by coordinate, producing each one either on thread-pool
 * workers fed from a priority queue or inline on a caller that cannot wait. A lock-guarded entry
 * table records each region's state (Queued, Running, Ready) and whether the simulation released
 * it, while a concurrent ready map serves lock-free lookups. Request enqueues and pumps workers,
 * and Work or GenerateHere hands each result to Finish, which records timings, publishes or drops
 * the region, wakes waiters and pumps again. Release and Held decide residency, while Diagnostics
 * and WaitUntilIdle only observe.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using ObroLor.Core.Generation;
using ObroLor.Core.World;

namespace ObroLor.Core.Streaming;

/// <summary>Background, priority-queued terrain region store. Workers only run the generator; the
/// simulation decides residency through requests and releases.</summary>
public sealed class RegionStore
{
    readonly IRegionSource _source;
    readonly object _gate = new();
    readonly Dictionary<RegionCoord, Entry> _entries = new();
    readonly ConcurrentDictionary<RegionCoord, GeneratedRegion> _ready = new();
    /// <summary>
    /// Ordered by priority, then by insertion counter, so equal priorities run first-in first-out;
    /// superseded items stay queued and are skipped when dequeued.
    /// </summary>
    readonly PriorityQueue<RegionCoord, (int Priority, long Order)> _queue = new();
    readonly WaitCallback _work;
    long _order;
    int _running;
    long _generated;
    long _stalls;
    long _failures;
    double _totalMs;
    double _peakMs;
    double _lastMs;

    public RegionStore(IRegionSource source, int workers = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        // Zero means automatic: on 8 processors this gives 6 workers, and never fewer than 1. A
        // negative count gives 0 workers, so queued regions only appear through Get or Add.
        WorkerCount = workers == 0 ? Math.Max(1, Environment.ProcessorCount - 2) : Math.Max(0, workers);
        // The delegate is created once here rather than on every queued work item.
        _work = Work;
    }

    public int WorkerCount { get; }
    public IRegionSource Source => _source;
    // Lock-free read; it may differ from the count in a Diagnostics snapshot.
    public int ReadyCount => _ready.Count;

    /// <summary>Coordinates the simulation currently holds: the one consistent enumeration besides
    /// <see cref="Diagnostics"/>, taken under the same lock <see cref="Release"/> and the return paths use,
    /// so a full unload sweep compares against the held set.</summary>
    public List<RegionCoord> Held()
    {
        lock (_gate)
        {
            var held = new List<RegionCoord>(_entries.Count);
            // Queued and running regions count as held too, unless a release flagged them.
            foreach (var (coord, entry) in _entries) if (!entry.Released) held.Add(coord);
            return held;
        }
    }

    public RegionStoreDiagnostics Diagnostics
    {
        get
        {
            lock (_gate)
            {
                int queued = 0;
                foreach (var entry in _entries.Values) queued += entry.State == EntryState.Queued ? 1 : 0;
                // The average is 0 before anything has been generated, avoiding a division by
                // zero.
                return new(_ready.Count, queued, _running, _generated, _stalls, _failures,
                    _generated == 0 ? 0 : _totalMs / _generated, _peakMs, _lastMs);
            }
        }
    }

    /// <summary>Requests a region at a priority (lower runs first). A known region is held again; a queued
    /// one is re-enqueued only when the priority improves.</summary>
    public void Request(RegionCoord coord, int priority)
    {
        // A lock-free fast path: a ready region needs no new entry.
        if (_ready.ContainsKey(coord)) return;
        lock (_gate)
        {
            if (_entries.TryGetValue(coord, out var entry))
            {
                entry.Released = false;
                // The older queue item is left in place. PumpLocked later skips it because its
                // priority no longer matches the entry's.
                if (entry.State == EntryState.Queued && priority < entry.Priority)
                {
                    entry.Priority = priority;
                    _queue.Enqueue(coord, (priority, _order++));
                }
            }
            else
            {
                _entries[coord] = new Entry { State = EntryState.Queued, Priority = priority };
                _queue.Enqueue(coord, (priority, _order++));
            }
            // Starts workers at once if slots are free. Every path that changes the queue or the
            // running count pumps under the lock.
            PumpLocked();
        }
    }

    public bool IsReady(RegionCoord coord) => _ready.ContainsKey(coord);
    public bool TryGet(RegionCoord coord, [NotNullWhen(true)] out GeneratedRegion? region) => _ready.TryGetValue(coord, out region);

    /// <summary>Synchronous demand. A running job is waited on; a queued or unknown region is generated
    /// inline by the calling thread.</summary>
    public GeneratedRegion Get(RegionCoord coord)
    {
        if (_ready.TryGetValue(coord, out var existing)) return existing;
        Entry? wait = null;
        lock (_gate)
        {
            // Rechecked under the lock because a worker may have finished between the first lookup
            // and taking the lock.
            if (_ready.TryGetValue(coord, out existing)) return existing;
            if (_entries.TryGetValue(coord, out var entry) && entry.State == EntryState.Running)
            {
                entry.Released = false;
                // The event is created only when someone actually waits. Finish or a worker
                // failure sets it.
                entry.Done ??= new ManualResetEventSlim(false);
                wait = entry;
            }
            else
            {
                // Claims the region for this thread. Running state makes PumpLocked skip any stale
                // queue item for it, and the entry replaces a queued one. Each inline generation
                // counts as a stall.
                _entries[coord] = new Entry { State = EntryState.Running, Priority = int.MinValue, Inline = true };
                _stalls++;
            }
        }
        if (wait is not null)
        {
            // Waits outside the lock so the worker can take it in Finish.
            wait.Done!.Wait();
            // No ready region after waking means the job failed or its result was dropped after a
            // release, so the caller generates it itself.
            if (_ready.TryGetValue(coord, out existing)) return existing;
            lock (_gate)
            {
                _entries[coord] = new Entry { State = EntryState.Running, Priority = int.MinValue, Inline = true };
                _stalls++;
            }
        }
        return GenerateHere(coord);
    }

    public void Add(GeneratedRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);
        lock (_gate)
        {
            // A running job owns the coordinate, so the supplied region is ignored and the job's
            // own result will be stored instead.
            if (_entries.TryGetValue(region.Coord, out var entry) && entry.State == EntryState.Running)
                return;
            // Replacing a queued entry makes its queue item stale, so it is skipped.
            _entries[region.Coord] = new Entry { State = EntryState.Ready, Priority = int.MinValue };
            _ready[region.Coord] = region;
        }
    }

    public bool Release(RegionCoord coord)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(coord, out var entry)) return false;
            // A running job cannot be cancelled, so it is only flagged. A worker's result is then
            // discarded in Finish.
            if (entry.State == EntryState.Running) { entry.Released = true; return true; }
            _entries.Remove(coord);
            _ready.TryRemove(coord, out _);
            return true;
        }
    }

    /// <summary>Blocks until no job is running and, when there are workers, none is queued.</summary>
    public void WaitUntilIdle()
    {
        while (true)
        {
            lock (_gate)
            {
                bool busy = _running > 0;
                // With no workers, queued entries would never run, so they are not counted as
                // busy.
                if (!busy) foreach (var entry in _entries.Values) busy |= entry.State == EntryState.Queued && WorkerCount > 0;
                if (!busy) return;
            }
            Thread.Sleep(1);
        }
    }

    GeneratedRegion GenerateHere(RegionCoord coord)
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        GeneratedRegion region;
        try { region = _source.Generate(coord); }
        catch
        {
            // Removing the entry lets a later Request or Get start over, and setting its event
            // wakes a thread waiting in Get, which then generates the region itself. The exception
            // still reaches the caller.
            lock (_gate) { _failures++; if (_entries.TryGetValue(coord, out var entry)) { _entries.Remove(coord); entry.Done?.Set(); } }
            throw;
        }
        Finish(coord, region, System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds, true);
        return region;
    }

    void PumpLocked()
    {
        // Stops when every worker slot is busy or the queue is empty.
        while (_running < WorkerCount && _queue.TryDequeue(out var coord, out var key))
        {
            // For example, a region requested at priority 5 and then 2 has two queue items. The
            // priority-2 item starts the job, and the priority-5 item is skipped because the state
            // is no longer Queued.
            if (!_entries.TryGetValue(coord, out var entry) || entry.State != EntryState.Queued || entry.Priority != key.Priority)
                continue;
            entry.State = EntryState.Running;
            _running++;
            // The coordinate travels as the work item's state. The unsafe variant does not flow
            // the execution context.
            ThreadPool.UnsafeQueueUserWorkItem(_work, coord);
        }
    }

    void Work(object? state)
    {
        var coord = (RegionCoord)state!;
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        GeneratedRegion? region = null;
        try
        {
            region = _source.Generate(coord);
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                _failures++;
                LastFailure = $"Region {coord}: {exception.GetType().Name}: {exception.Message}";
                // Setting the event wakes threads blocked in Get, which then generate the region
                // inline.
                if (_entries.TryGetValue(coord, out var entry)) { _entries.Remove(coord); entry.Done?.Set(); }
                _running--;
                PumpLocked();
            }
            return;
        }
        Finish(coord, region!, System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds, false);
    }

    /// <summary>Most recent worker failure as a readable message.</summary>
    public string? LastFailure { get; private set; }

    void Finish(RegionCoord coord, GeneratedRegion region, double milliseconds, bool inline)
    {
        lock (_gate)
        {
            _generated++;
            _totalMs += milliseconds;
            _lastMs = milliseconds;
            _peakMs = Math.Max(_peakMs, milliseconds);
            // Inline jobs never took a worker slot, so only worker jobs give one back.
            if (!inline) _running--;
            if (_entries.TryGetValue(coord, out var entry))
            {
                // The released flag only applies to worker results; an inline result is always
                // published for its caller.
                if (entry.Released && !inline) _entries.Remove(coord);
                else { entry.State = EntryState.Ready; _ready[coord] = region; }
                entry.Done?.Set();
            }
            else if (inline)
            {
                _entries[coord] = new Entry { State = EntryState.Ready, Priority = int.MinValue };
                _ready[coord] = region;
            }
            PumpLocked();
        }
    }

    enum EntryState : byte { Queued, Running, Ready }
    sealed class Entry
    {
        public EntryState State { get; set; }
        public int Priority { get; set; }
        public bool Released { get; set; }
        public bool Inline { get; init; }
        public ManualResetEventSlim? Done { get; set; }
    }
}

/// <summary>Allocation-free diagnostics snapshot.</summary>
public readonly record struct RegionStoreDiagnostics(int Ready, int Queued, int Running, long Generated,
    long Stalls, long Failures, double AverageMs, double PeakMs, double LastMs);
