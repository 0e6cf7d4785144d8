namespace PelvoTor.Data;

/// <summary>
/// Group → subgroup taxonomy logic. Entries are serialized as strings of the
/// form "group" + Sep + "subgroup".
/// '\x1f' (unit separator) cannot occur in trimmed non-empty group names.
/// </summary>
public static class ProductGroupTree
{
    public const char Sep = '\x1f';

    /// <summary>
    /// Both parts are trimmed, but SubgroupsOf, Remove and RemoveGroup do not trim their arguments,
    /// so pass trimmed names to match.
    /// </summary>
    public static string Entry(string group, string subgroup)
        => group.Trim() + Sep + subgroup.Trim();

    public static List<string> SubgroupsOf(IEnumerable<string>? entries, string group)
    {
        // A null list or an empty group yields no subgroups, so Contains never matches an empty
        // group.
        if (entries is null || string.IsNullOrEmpty(group)) return new();
        return entries
            .Select(e => e.Split(Sep, 2))
            .Where(p => p.Length == 2 && string.Equals(p[0], group, StringComparison.OrdinalIgnoreCase))
            .Select(p => p[1])
            .ToList();
    }

    public static bool Contains(IEnumerable<string>? entries, string group, string subgroup)
        => !string.IsNullOrEmpty(subgroup)
           && SubgroupsOf(entries, group).Any(s => string.Equals(s, subgroup, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds without duplicates (case-insensitive). Returns true if added.</summary>
    public static bool Add(List<string> entries, string group, string subgroup)
    {
        // Whitespace-only names are rejected, so Entry never writes an empty group or subgroup.
        if (string.IsNullOrWhiteSpace(group) || string.IsNullOrWhiteSpace(subgroup)) return false;
        // The duplicate check ignores case, so "A"/"x" blocks a later "a"/"X".
        if (Contains(entries, group, subgroup)) return false;
        entries.Add(Entry(group, subgroup));
        return true;
    }

    public static void Remove(List<string> entries, string group, string subgroup)
        => entries.RemoveAll(e =>
        {
            var p = e.Split(Sep, 2);
            return p.Length == 2 && string.Equals(p[0], group, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(p[1], subgroup, StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>Drops every subgroup of <paramref name="group"/> (group delete / rename).</summary>
    public static void RemoveGroup(List<string> entries, string group)
        => entries.RemoveAll(e =>
        {
            var p = e.Split(Sep, 2);
            return p.Length == 2 && string.Equals(p[0], group, StringComparison.OrdinalIgnoreCase);
        });
}
