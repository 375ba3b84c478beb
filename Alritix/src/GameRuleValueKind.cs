/*
 * Names the two kinds of value a game rule can hold: boolean or integer.
 */
using System.Collections.Frozen;
using System.Text.Json.Serialization;

namespace Alritix;

public enum GameRuleValueKind
{
    Boolean,
    Integer
}
