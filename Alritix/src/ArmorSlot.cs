/*
 * Equipment slots: None is -1, and the four real slots are 0 through 3.
 */
namespace Alritix;

public enum ArmorSlot
{
    None = -1,
    Helmet = 0,
    Chest = 1,
    Legs = 2,
    Boots = 3
}
