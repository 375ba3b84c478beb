/*
 * Byte enums for faction contract kinds and for member roles, numbered from Member at zero to
 * Leader at two.
 */
namespace Alritix;

public enum FactionContractKind : byte
{
    DeliverStone = 0,
    FarmingProvince = 1,
    ClearRuin = 2,
    HoldBorder = 3,
    AlliedRoad = 4
}

public enum FactionRole : byte
{
    Member = 0,
    Officer = 1,
    Leader = 2
}
