using System.Globalization;
using System.Text;
using ForeverPresence.Core.Protocol;

namespace ForeverPresence.Core.Discord;

/// <summary>
/// Turns a player's <see cref="PresenceState"/> into the two text lines Discord shows: the
/// details line ("{name} · {level} {race} {class}") and the state line (where they are). Every
/// field is optional, so the text is assembled from whatever the plugin sent: an empty
/// placeholder leaves a clean line, not "() · ".
///
/// Discord needs at least two characters and rejects anything longer than 128, so the
/// edges are kept tidy on both counts.
/// </summary>
public static class ActivityFormatter
{
    public const string DefaultDetails = "{name} · {level} {race} {class}";
    public const string DefaultState = "{location}";

    /// <summary>The art asset key used for the large image.</summary>
    public const string LargeImageKey = "wow";
    public const int MaxText = 128;

    private static readonly string[] Separators = [" · ", " - ", ", ", " | "];

    public static Activity Format(PresenceState state, AppSettings settings, DateTimeOffset? start)
    {
        var details = Fill(settings.DetailsTemplate, state, settings);
        var stateLine = Fill(settings.StateTemplate, state, settings);

        var classToken = state.ClassToken.ToLowerInvariant();
        // Group capacity is 40 in a raid, otherwise 5; the shown size is capped at it, so seven
        // raid members never read as "7 of 5".
        var groupMax = state.InRaid ? 40 : 5;

        return new Activity
        {
            Details = Fit(details),
            State = Fit(stateLine),
            Start = start,
            LargeImage = LargeImageKey,
            LargeText = Fit(ClientName(state.Client) + (state.Realm.Length > 0 ? " · " + state.Realm : string.Empty)),
            SmallImage = classToken.Length > 0 ? "class_" + classToken : null,
            SmallText = Fit(Clean($"Level {LevelText(state)} {state.ClassName}")),
            PartySize = state.GroupSize > 1 ? Math.Min(state.GroupSize, groupMax) : 0,
            PartyMax = state.GroupSize > 1 ? groupMax : 0,
        };
    }

    /// <summary>The "where are they" half: zone, then instance, prefixed when they are dead or AFK.</summary>
    public static string Location(PresenceState state)
    {
        string where;
        if (state.InInstance && state.Instance.Length > 0)
        {
            where = state.Difficulty.Length > 0 ? $"{state.Instance} ({state.Difficulty})" : state.Instance;
        }
        else if (state.Subzone.Length > 0 && state.Subzone != state.Zone)
        {
            // "Goldshire, Elwynn Forest": the sub-area first reads more naturally.
            where = state.Zone.Length > 0 ? $"{state.Subzone}, {state.Zone}" : state.Subzone;
        }
        else
        {
            where = state.Zone;
        }

        // Ghost is tested before dead, so a ghost that is also flagged dead reads "Ghost in"; the
        // plain "In " applies only to a living player in an instance.
        var prefix = state.IsGhost ? "Ghost in " : state.IsDead ? "Dead in " : state.InInstance ? "In " : string.Empty;
        // With no place known the prefix is dropped too, so no bare "Dead in " appears.
        var line = where.Length > 0 ? prefix + where : string.Empty;

        if (state.IsAfk)
        {
            line = line.Length > 0 ? "AFK · " + line : "AFK";
        }

        return line;
    }

    public static string ClientName(string client) => client switch
    {
        "vanilla" => "World of Warcraft 1.12",
        "forever" => "World of Warcraft Forever",
        _ => "World of Warcraft",
    };

    private static string LevelText(PresenceState state) =>
        state.Level > 0 ? state.Level.ToString(CultureInfo.InvariantCulture) : string.Empty;

    private static string Fill(string template, PresenceState state, AppSettings settings)
    {
        var text = new StringBuilder(template);
        text.Replace("{name}", settings.ShowCharacterName ? state.Name : string.Empty)
            .Replace("{level}", LevelText(state))
            .Replace("{race}", state.Race)
            .Replace("{class}", state.ClassName)
            .Replace("{realm}", state.Realm)
            .Replace("{guild}", state.Guild)
            .Replace("{zone}", state.Zone)
            .Replace("{subzone}", state.Subzone)
            .Replace("{instance}", state.Instance)
            .Replace("{location}", Location(state))
            .Replace("{client}", ClientName(state.Client));

        return Clean(text.ToString());
    }

    /// <summary>
    /// Tidies the gaps left when a field is empty: collapses runs of spaces and drops separators
    /// left dangling at either end or doubled up ("Lord ·  ·  " -> "Lord").
    /// </summary>
    internal static string Clean(string text)
    {
        // Splitting on spaces with empties removed trims both ends and collapses runs, e.g. " a
        // b " gives "a b".
        var cleaned = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        bool changed;
        do
        {
            changed = false;
            foreach (var separator in Separators)
            {
                // The bare form ("·", "-", ",", "|") is matched at the edges because the outer
                // space has already been trimmed there.
                var bare = separator.Trim();

                if (cleaned.StartsWith(bare, StringComparison.Ordinal))
                {
                    cleaned = cleaned[bare.Length..].TrimStart();
                    changed = true;
                }

                if (cleaned.EndsWith(bare, StringComparison.Ordinal))
                {
                    cleaned = cleaned[..^bare.Length].TrimEnd();
                    changed = true;
                }

                // Replace is not overlapping, so " · · · " first becomes " · · " and needs a
                // second pass; hence the inner loop.
                var doubled = separator + bare + " ";
                while (cleaned.Contains(doubled, StringComparison.Ordinal))
                {
                    cleaned = cleaned.Replace(doubled, separator, StringComparison.Ordinal);
                    changed = true;
                }
            }
        }
        while (changed && cleaned.Length > 0);

        return cleaned;
    }

    /// <summary>Discord wants 2..128 characters; empty means "leave the line off".</summary>
    internal static string? Fit(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            return null;
        }

        if (text.Length == 1)
        {
            // A two-character minimum with an invisible keeps a one-letter name alive.
            return text + "⠀";
        }

        if (text.Length <= MaxText)
        {
            return text;
        }

        // Keeps 127 characters plus the ellipsis, exactly 128. If the last kept character is a
        // high surrogate it goes too, giving 127.
        var end = MaxText - 1;
        if (char.IsHighSurrogate(text[end - 1]))
        {
            end--; // do not split a surrogate pair
        }

        return text[..end] + "…";
    }
}
