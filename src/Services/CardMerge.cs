namespace ImportMediaPro.Services;

using ImportMediaPro.ViewModels;

/// <summary>
/// One shot captured on two cards. The second copy is folded into the first
/// and kept behind its badge, so a double-shot doesn't double up in the list.
/// </summary>
public static class CardMerge
{
    public static int Merge(IEnumerable<MediaItemViewModel> items)
    {
        int folded = 0;
        foreach (var cluster in items.GroupBy(v => v.HistoryKey)
                                     .Where(g => g.Select(v => v.CardLabel).Distinct().Count() > 1))
        {
            var primary = cluster.First();
            // Copies from the same card as the primary stay unfolded. Only cross-card copies are
            // linked.
            foreach (var other in cluster.Skip(1).Where(o => o.CardLabel != primary.CardLabel))
            {
                other.DuplicateOf = primary;
                primary.Duplicates.Add(other);
                folded++;
            }
            // Distinct cards, the primary's included, so two copies on one second card count
            // once. If Duplicates already held items from an earlier call, their cards count too.
            primary.DuplicateBadge = $"On {primary.Duplicates.Select(d => d.CardLabel).Append(primary.CardLabel).Distinct().Count()} cards";
        }
        return folded;
    }
}
