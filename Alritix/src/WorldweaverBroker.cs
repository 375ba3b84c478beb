/*
 * Schedules tile-generation jobs among registered contributors and accepts a tile once Quorum
 * contributors return the same content digest. All state sits behind one lock. Enqueue creates or
 * reuses a job and queues its id, TryLease rotates through that queue to hand a job to a
 * contributor whose capability fits, and Submit consumes the lease, verifies the envelope and
 * tallies votes by digest. Released leases, failed verification and unaccepted submissions put the
 * id back in the queue, so one id can appear there more than once. Accepted jobs stay in the
 * dictionary and are dropped from the queue when dequeued.
 */
using System.Security.Cryptography;

namespace Alritix;

/// <summary>
/// Deterministic quorum scheduler.
/// </summary>
public sealed class WorldweaverBroker
{
    private readonly object sync = new();
    private readonly Dictionary<string, WorldweaverCapability> contributors = new(StringComparer.Ordinal);
    private readonly Dictionary<ulong, JobState> jobs = [];
    private readonly Queue<ulong> pending = [];
    private ulong nextJobId = 1UL;

    public WorldweaverBroker(int quorum = 2, long leaseMilliseconds = 120_000)
    {
        if (quorum < 1)
            throw new ArgumentOutOfRangeException(nameof(quorum));
        Quorum = quorum;
        // Lease length is clamped to at least ten seconds, so 5_000 becomes 10_000.
        LeaseMilliseconds = Math.Max(10_000, leaseMilliseconds);
    }

    public int Quorum { get; }
    public long LeaseMilliseconds { get; }
    public int ContributorCount { get { lock (sync) return contributors.Count; } }
    /// <summary>
    /// Scans every job and counts those not yet accepted, whether leased or waiting.
    /// </summary>
    public int PendingJobCount { get { lock (sync) return jobs.Values.Count(job => !job.Accepted); } }

    public void SetCapability(string contributorId, WorldweaverCapability capability)
    {
        lock (sync)
        {
            // Only enabled contributors on protocol version 2 are kept; any other capability
            // removes the contributor and sends its outstanding leases back to the queue for
            // others to take.
            if (!capability.Enabled || capability.ProtocolVersion != 2)
            {
                contributors.Remove(contributorId);
                ReleaseContributorLeases(contributorId);
            }
            else contributors[contributorId] = capability;
        }
    }

    public bool ReleaseLease(string contributorId, ulong jobId)
    {
        lock (sync)
        {
            // Fails for an unknown or accepted job, or when this contributor holds no lease on it;
            // only an actual release requeues the job.
            if (!jobs.TryGetValue(jobId, out JobState? job) || job.Accepted ||
                !job.Leases.Remove(contributorId))
                return false;
            pending.Enqueue(jobId);
            return true;
        }
    }

    /// <summary>Releases the contributor's active leases and requeues the affected jobs.</summary>
    private void ReleaseContributorLeases(string contributorId)
    {
        foreach (JobState job in jobs.Values)
        {
            if (job.Accepted || !job.Leases.Remove(contributorId))
                continue;
            pending.Enqueue(job.Job.JobId);
        }
    }

    public WorldweaverJob Enqueue(long seed, int tileX, int tileZ, int tileSize, int tileSchema, string modelRevision)
    {
        lock (sync)
        {
            // Returns the existing unaccepted job with identical parameters, so repeated requests
            // for one tile share one vote; once that job is accepted, the same parameters create a
            // new job.
            foreach (JobState existing in jobs.Values)
            if (!existing.Accepted && existing.Job.Seed == seed && existing.Job.TileX == tileX &&
                    existing.Job.TileZ == tileZ && existing.Job.TileSize == tileSize &&
                    existing.Job.TileSchema == tileSchema && existing.Job.ModelRevision == modelRevision)
                    return existing.Job;
            var job = new WorldweaverJob(nextJobId++, seed, tileX, tileZ, tileSize, tileSchema, modelRevision);
            jobs.Add(job.JobId, new JobState { Job = job });
            pending.Enqueue(job.JobId);
            return job;
        }
    }

    public bool TryGetJob(ulong jobId, out WorldweaverJob job)
    {
        lock (sync)
            if (jobs.TryGetValue(jobId, out JobState? state)) { job = state.Job; return true; }
        job = default; return false;
    }

    public bool TryLease(string contributorId, long nowMilliseconds, out WorldweaverJob job)
    {
        lock (sync)
        {
            job = default;
            if (!contributors.TryGetValue(contributorId, out WorldweaverCapability cap)) return false;
            // Snapshots the count so each queued id is examined at most once per call; every
            // examined unaccepted id goes back to the tail, so the queue rotates instead of
            // shrinking.
            int examined = pending.Count;
            while (examined-- > 0)
            {
                ulong jobId = pending.Dequeue();
                JobState state = jobs[jobId];
                if (state.Accepted) continue;
                // Expired leases are purged only here, when the job comes up in rotation; a
                // deadline equal to nowMilliseconds counts as expired.
                foreach (string expired in state.Leases.Where(pair => pair.Value <= nowMilliseconds).Select(pair => pair.Key).ToArray()) state.Leases.Remove(expired);
                // The contributor must meet the tile size and model revision, must not have
                // submitted or leased this job already, and fewer than Quorum leases may be live,
                // so at most Quorum contributors work on a job at once.
                bool fits = cap.MaxTileSize >= state.Job.TileSize && cap.ModelRevision == state.Job.ModelRevision &&
                    !state.Submitted.Contains(contributorId) && !state.Leases.ContainsKey(contributorId) &&
                    state.Leases.Count < Quorum;
                pending.Enqueue(jobId);
                if (!fits) continue;
                // Leasing at 1_000 with the default 120_000 gives a deadline of 121_000.
                state.Leases[contributorId] = nowMilliseconds + LeaseMilliseconds;
                job = state.Job; return true;
            }
            return false;
        }
    }

    public WorldweaverSubmissionOutcome Submit(string contributorId, WorldweaverResult result, out byte[]? acceptedEnvelope, out string message) =>
        Submit(contributorId, result, out acceptedEnvelope, out _, out message);

    /// <summary>
    /// Accepts a result once a quorum of contributors has submitted the same content digest; differing digests
    /// request a tie-breaker.
    /// </summary>
    public WorldweaverSubmissionOutcome Submit(string contributorId, WorldweaverResult result,
        out byte[]? acceptedEnvelope, out string[] acceptedContributors, out string message)
    {
        lock (sync)
        {
            acceptedEnvelope = null;
            acceptedContributors = [];
            message = "";
            // The lease is removed inside the check, so a valid submission always consumes it; no
            // live lease, an earlier vote or an accepted job means rejection with votes untouched.
            if (!jobs.TryGetValue(result.JobId, out JobState? state) || state.Accepted ||
                !state.Leases.Remove(contributorId) || state.Submitted.Contains(contributorId))
            {
                message = "No active lease exists for this result.";
                return WorldweaverSubmissionOutcome.Rejected;
            }
            if (!WorldweaverTileVerifier.TryVerify(result.TileEnvelope, state.Job,
                out WorldweaverTileEnvelopeInfo envelope, out message))
            {
                // The lease is already gone and the contributor is not marked as submitted, so the
                // job is requeued and the same contributor may lease it again.
                pending.Enqueue(state.Job.JobId);
                return WorldweaverSubmissionOutcome.Rejected;
            }
            state.Submitted.Add(contributorId);
            // Votes are keyed by the hex text of the digest because byte arrays compare by
            // reference; the first envelope seen for a digest is the one returned on acceptance.
            string digest = Convert.ToHexString(envelope.ContentDigest);
            if (!state.Votes.TryGetValue(digest, out Vote? vote))
                state.Votes.Add(digest, vote = new Vote { Digest = envelope.ContentDigest, Envelope = result.TileEnvelope });
            vote.Count++;
            vote.Contributors.Add(contributorId);
            // With Quorum 2, two matching digests accept at once; digests A then B leave two
            // one-vote entries, and a third contributor matching either brings it to two.
            if (vote.Count >= Quorum)
            {
                state.Accepted = true;
                acceptedEnvelope = vote.Envelope;
                acceptedContributors = vote.Contributors.ToArray();
                message = $"Accepted by {vote.Count}-contributor quorum.";
                return WorldweaverSubmissionOutcome.Accepted;
            }
            pending.Enqueue(state.Job.JobId);
            // More than one distinct digest means contributors disagree and is reported as
            // TieBreaker; otherwise the job waits for another independent result.
            bool conflict = state.Votes.Count > 1;
            message = conflict
                ? "Result conflicts with another contributor; requesting a tie-breaker."
                : "Result recorded; waiting for an independent contributor.";
            return conflict ? WorldweaverSubmissionOutcome.Conflicted : WorldweaverSubmissionOutcome.Recorded;
        }
    }

    private sealed class JobState
    {
        public WorldweaverJob Job;
        public bool Accepted;
        /// <summary>
        /// Maps contributor id to its lease deadline in milliseconds.
        /// </summary>
        public readonly Dictionary<string, long> Leases = new(StringComparer.Ordinal);
        public readonly HashSet<string> Submitted = new(StringComparer.Ordinal);
        public readonly Dictionary<string, Vote> Votes = new(StringComparer.Ordinal);
    }

    private sealed class Vote
    {
        public byte[] Digest = [];
        public byte[] Envelope = [];
        public int Count;
        public readonly HashSet<string> Contributors = new(StringComparer.Ordinal);
    }
}
