/*
 * Declares the immutable message values exchanged with terrain-generation agents: capability, job,
 * result, the challenge and hello handshake, welcome and reward. Each primary constructor replaces
 * a null string with an empty one and a null envelope with an empty array. WorldweaverCodec writes
 * and reads the fields in constructor-parameter order.
 */
namespace Alritix;

/// <summary>
/// default(WorldweaverCapability) and the other structs' defaults skip the constructor, leaving
/// their strings null; the codec writers guard every string with ?? for that case.
/// </summary>
public readonly struct WorldweaverCapability(bool enabled, int protocolVersion, string modelRevision, int maxTileSize)
{
    public readonly bool Enabled = enabled;
    public readonly int ProtocolVersion = protocolVersion;
    public readonly string ModelRevision = modelRevision ?? "";
    public readonly int MaxTileSize = maxTileSize;
}

/// <summary>A deterministic generation request. ModelRevision identifies the exact model artefact
/// and terrain calibration the tile content is generated with.</summary>
public readonly struct WorldweaverJob(ulong jobId, long seed, int tileX, int tileZ,
    int tileSize, int tileSchema, string modelRevision)
{
    public readonly ulong JobId = jobId;
    public readonly long Seed = seed;
    /// <summary>
    /// The verifier compares TileSchema, Seed, TileX, TileZ and an ordinal ModelRevision against
    /// the envelope header, and requires both tile dimensions to equal TileSize.
    /// </summary>
    public readonly int TileX = tileX, TileZ = tileZ, TileSize = tileSize, TileSchema = tileSchema;
    public readonly string ModelRevision = modelRevision ?? "";
}

/// <summary>The opaque tile payload returned for a job.</summary>
public readonly struct WorldweaverResult(ulong jobId, byte[] tileEnvelope)
{
    public readonly ulong JobId = jobId;
    /// <summary>
    /// The array reference is stored as given; WorldweaverTileVerifier checks its contents.
    /// </summary>
    public readonly byte[] TileEnvelope = tileEnvelope ?? [];
}

public readonly struct WorldweaverAgentChallenge(string serverId, string nonce, int worldScale)
{
    public readonly string ServerId = serverId ?? "";
    public readonly string Nonce = nonce ?? "";
    public readonly int WorldScale = worldScale;
}

public readonly struct WorldweaverAgentHello(string ticket, string nonce, string instanceId,
    int protocolVersion, string modelRevision, int maxTileSize)
{
    public readonly string Ticket = ticket ?? "", Nonce = nonce ?? "", InstanceId = instanceId ?? "";
    public readonly int ProtocolVersion = protocolVersion, MaxTileSize = maxTileSize;
    public readonly string ModelRevision = modelRevision ?? "";
}

public readonly struct WorldweaverAgentWelcome(string uid, string name, int points, int rewardPerTile)
{
    public readonly string Uid = uid ?? "", Name = name ?? "";
    public readonly int Points = points, RewardPerTile = rewardPerTile;
}

public readonly struct WorldweaverReward(ulong jobId, int tileX, int tileZ, int awardedPoints, int totalPoints, string message)
{
    public readonly ulong JobId = jobId;
    public readonly int TileX = tileX, TileZ = tileZ, AwardedPoints = awardedPoints, TotalPoints = totalPoints;
    public readonly string Message = message ?? "";
}
