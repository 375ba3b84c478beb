/*
 * Builds a one-line text of up to three item names with their counts, in ascending item order and
 * separated by dots. Any further items are summed up as "+N more". Index 0 is skipped, so an array
 * with no positive counts yields an empty string.
 */
using System.Text;

namespace Alritix;

/// <summary>Compact, deterministic feedback for a completed mining operation.</summary>
public static class LootSummary
{
    public static string Describe(int[] counts)
    {
        var text = new StringBuilder();
        var distinct = 0;
        for (var i = 1; i < counts.Length; i++) if (counts[i] > 0)
        {
            distinct++;
            if (distinct <= 3)
            {
                if (text.Length > 0) text.Append("  ·  ");
                text.Append(Items.Name((ItemType)i)).Append(" ×").Append(counts[i]);
            }
        }
        // For example, five distinct items produce the first three entries followed by "+2 more".
        if (distinct > 3) text.Append("  +").Append(distinct - 3).Append(" more");
        return text.ToString();
    }
}
