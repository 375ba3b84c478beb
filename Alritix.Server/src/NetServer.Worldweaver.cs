/*
 * Manages terrain generation done by players' clients and by standalone agents. A client opts in
 * with a capability message. An agent instead requests a challenge nonce and answers with a ticket
 * that the authorization service checks; after that it may only submit results. Each step,
 * DispatchWorldweaverJobs leases at most one job to each eligible contributor after releasing
 * expired leases, and OnWorldweaverResult accepts only the job the connection currently leases.
 * The connection fields WorldweaverJobId and WorldweaverLeaseUntil mirror the lease held in the
 * worldweaver service, which is keyed by account uid, and every path that drops a job clears both.
 */
namespace Alritix;

using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

/// <summary>
/// NetServer partial class — NetWorldweaver.cs.
/// </summary>
public partial class NetServer : IPluginNpcHost {
    /// <summary>
    /// A capability is checked in order: protocol 2, then this world's model revision, then a tile
    /// size of at least WorldweaverCodec.CurrentTileSize. The first mismatch becomes the reason, and an
    /// empty reason means compatible. Connections without a uid are ignored.
    /// </summary>
    void OnWorldweaverCapability(Conn c, WorldweaverCapability capability) {
        if (string.IsNullOrWhiteSpace(c.Uid)) return;
        if (!capability.Enabled) { DisableWorldweaverConnection(c); return; }
        string reason = capability.ProtocolVersion != 2 ? $"protocol {capability.ProtocolVersion} does not match server protocol 2"
            : capability.ModelRevision != worldweaverModelRevision ? "model revision does not match this world"
            : capability.MaxTileSize < WorldweaverCodec.CurrentTileSize ? $"maximum tile size {capability.MaxTileSize} is below {WorldweaverCodec.CurrentTileSize}" : "";
        if (reason.Length > 0) {
            DisableWorldweaverConnection(c);
            SendServerMsg(c, "Worldweaver contribution unavailable: " + reason + ".");
            return;
        }
        string account = c.Uid;
        // Only one live contributor is allowed per account, whether client or agent; the later
        // connection is turned off.
        bool duplicate = conns.Values.Any(other =>
            other != c && other.Alive
            && other.WorldweaverEnabled
            && other.Uid == account);
        if (duplicate) {
            DisableWorldweaverConnection(c);
            SendServerMsg(c, "Worldweaver contribution is already active in another client or standalone agent.");
            return;
        }
        // Enabling again releases any lease still held, so the job goes back to the service
        // instead of staying tied to this connection.
        if (c.WorldweaverJobId != 0) worldweaver.ReleaseLease(account, c.WorldweaverJobId);
        c.WorldweaverJobId = 0; c.WorldweaverLeaseUntil = 0;
        c.WorldweaverEnabled = true; c.WorldweaverRevision = capability.ModelRevision;
        worldweaver.SetCapability(account, capability);
        SendServerMsg(c, "Worldweaver contribution enabled. The server will send at most one terrain job at a time.");
    }

    /// <summary>
    /// Releases any held lease and clears the connection's contributor state. The service is told
    /// about the disable only when the connection was enabled, so repeated disables send nothing
    /// more.
    /// </summary>
    void DisableWorldweaverConnection(Conn c) {
        bool wasEnabled = c.WorldweaverEnabled;
        if (c.WorldweaverJobId != 0) worldweaver.ReleaseLease(c.Uid, c.WorldweaverJobId);
        c.WorldweaverJobId = 0; c.WorldweaverLeaseUntil = 0;
        c.WorldweaverEnabled = false; c.WorldweaverRevision = "";
        if (wasEnabled) {
            worldweaver.SetCapability(c.Uid, new WorldweaverCapability(false, 2, "", 0));
        }
    }

    void OnWorldweaverAgentChallengeRequest(Conn c) {
        // A challenge is issued only before joining, only once per connection, and only when the
        // server has an id to put in it; otherwise the connection is kicked.
        if (c.Joined || c.IsWorldweaverAgent || string.IsNullOrWhiteSpace(config.ServerId)) { SendKick(c, "This server cannot start a Worldweaver agent session."); c.Alive = false; return; }
        // The nonce is 24 random bytes written as 48 hex characters, and it is valid for two
        // minutes.
        c.WorldweaverAgentNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        c.WorldweaverAgentNonceExpires = DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeSeconds();
        Send(c, Net.Frame(writer => {
            writer.Write((byte)80);
            WorldweaverCodec.WriteAgentChallenge(writer, new WorldweaverAgentChallenge(config.ServerId, c.WorldweaverAgentNonce, config.WorldScale));
        }));
    }

    void OnWorldweaverAgentHello(Conn c, WorldweaverAgentHello hello) {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The nonce must exist, be unexpired and match byte for byte. FixedTimeEquals takes the
        // same time wherever the bytes differ.
        bool nonceAccepted = !string.IsNullOrWhiteSpace(c.WorldweaverAgentNonce) && now <= c.WorldweaverAgentNonceExpires
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(c.WorldweaverAgentNonce), Encoding.UTF8.GetBytes(hello.Nonce ?? ""));
        // The nonce is cleared whatever the outcome, so each challenge can be answered at most
        // once.
        c.WorldweaverAgentNonce = ""; c.WorldweaverAgentNonceExpires = 0;
        // The ticket and instance id must be present and no longer than 512 and 100 characters.
        if (!nonceAccepted || string.IsNullOrWhiteSpace(hello.Ticket) || hello.Ticket.Length > 512 || string.IsNullOrWhiteSpace(hello.InstanceId) || hello.InstanceId.Length > 100) { SendKick(c, "Worldweaver agent challenge or identity is invalid."); c.Alive = false; return; }
        bool authorized = false;
        string uid = null, name = null, reason = null;
        // Without an authorization service nothing can authorize, so the agent is kicked with the
        // default reason.
        if (serverAuthorization is { } agentAuthorization) {
            authorized = agentAuthorization.AuthorizeWorldweaverAgent(hello.Ticket, hello.Nonce, out uid, out name, out reason);
        }
        if (!authorized) { SendKick(c, reason ?? "Worldweaver agent authorization failed."); c.Alive = false; return; }
        if (conns.Values.Any(other => other != c && other.Alive && other.WorldweaverEnabled && other.Uid == uid)) { SendKick(c, "This account already has an active Worldweaver contributor."); c.Alive = false; return; }
        var capability = new WorldweaverCapability(true, hello.ProtocolVersion, hello.ModelRevision, hello.MaxTileSize);
        // Agents must meet the same protocol, revision and tile-size rules as clients, but a
        // mismatch ends the session instead of only disabling contribution.
        if (capability.ProtocolVersion != 2 || capability.ModelRevision != worldweaverModelRevision || capability.MaxTileSize < WorldweaverCodec.CurrentTileSize) { SendKick(c, "Worldweaver protocol, model revision, or tile size is incompatible."); c.Alive = false; return; }
        // When no name is returned, the uid from its fifth character on is used.
        c.Uid = uid; c.Name = string.IsNullOrWhiteSpace(name) ? uid[4..] : name;
        c.IsWorldweaverAgent = true; c.WorldweaverAgentInstanceId = hello.InstanceId;
        c.WorldweaverEnabled = true; c.WorldweaverRevision = capability.ModelRevision;
        worldweaver.SetCapability(uid, capability);
        Send(c, Net.Frame(writer => {
            writer.Write(Net.WorldweaverAgentWelcome);
            WorldweaverCodec.WriteAgentWelcome(writer, new WorldweaverAgentWelcome(uid, c.Name, WorldweaverPointTotal(uid), WorldweaverPointsPerTile));
        }));
        Console.WriteLine($"Worldweaver agent connected for {c.Name} ({c.WorldweaverAgentInstanceId}).");
    }

    /// <summary>
    /// Runs every step, with lease times in Environment.TickCount64 milliseconds. A contributor
    /// holding an unexpired lease is skipped. An expired lease is released and a new one may be
    /// taken in the same pass: at now 10000 with a lease until 9500, the lease is released and
    /// TryLease is called at once.
    /// </summary>
    void DispatchWorldweaverJobs() {
        long now = Environment.TickCount64;
        foreach (var connection in conns.Values) {
            if (!connection.Alive) continue;
            // Joined players, players waiting for terrain, and agents can all receive work, but
            // only while contribution is enabled.
            bool eligible = connection.Joined || connection.WaitingForTerrain || connection.IsWorldweaverAgent;
            if (!eligible || !connection.WorldweaverEnabled) continue;
            string account = connection.Uid;
            if (connection.WorldweaverJobId != 0) {
                if (now < connection.WorldweaverLeaseUntil) continue;
                worldweaver.ReleaseLease(account, connection.WorldweaverJobId);
                connection.WorldweaverJobId = 0; connection.WorldweaverLeaseUntil = 0;
            }
            if (worldweaver.TryLease(account, now, out var job)) {
                connection.WorldweaverJobId = job.JobId;
                connection.WorldweaverLeaseUntil = now + worldweaver.LeaseMilliseconds;
                Send(connection, Net.Frame(writer => { writer.Write(Net.WorldweaverJob); WorldweaverCodec.WriteJob(writer, job); }));
            }
        }
    }

    /// <summary>
    /// Accepts a result only when it names the job this connection currently leases and the service
    /// still knows that job.
    /// </summary>
    void OnWorldweaverResult(Conn c, WorldweaverResult result) {
        WorldweaverJob job = default;
        if (!c.WorldweaverEnabled || c.WorldweaverJobId != result.JobId || !worldweaver.TryGetJob(result.JobId, out job)) { SendServerMsg(c, "Worldweaver result rejected: no matching active lease."); return; }
        // The lease is cleared before submitting, so a repeated result for the same job finds no
        // matching lease and is rejected.
        c.WorldweaverJobId = 0; c.WorldweaverLeaseUntil = 0;
        var resultOutcome = worldweaver.Submit(c.Uid, result, out byte[] distant, out string[] rewardedAccounts, out string message);
        if (resultOutcome == WorldweaverSubmissionOutcome.Accepted) {
            StoreAcceptedWorldweaverTile(job, distant);
            // Rewards go to each account the service lists, not to the submitting connection
            // directly.
            foreach (string account in rewardedAccounts) AwardWorldweaverContribution(account, job);
            // Persistent worlds are saved right after an accepted tile.
            if (config.Persistent) SaveWorld();
            Console.WriteLine($"Worldweaver accepted tile ({job.TileX},{job.TileZ}) for seed {job.Seed}: {message}");
        } else if (resultOutcome == WorldweaverSubmissionOutcome.Rejected)
            Console.WriteLine($"Worldweaver rejected {c.Name}'s result for job {job.JobId}: {message}");
        // The submitter receives the service's message for every outcome.
        SendServerMsg(c, "Worldweaver: " + message);
    }
}
