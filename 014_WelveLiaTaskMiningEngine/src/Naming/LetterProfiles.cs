using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Naming;

// What a letter is seen doing: the application it types into, the control it deals with,
// the role that control plays, where it lived.
internal static class LetterProfiles
{
    // The captions a profile may name: the repertoire is five controls at the most.
    public const int CaptionsShown = 5;

    // The share of a letter's working time a caption or a place must account for
    // before the letter is described by it.
    public const double MentionFloor = 0.1;

    /// <summary>
    /// Event texts are split on this exact three-character separator. Field 0 is the action, 1 the
    /// application, 2 the target, 3 the caption and 4 what goes to ControlRoles first.
    /// </summary>
    private const string FieldSeparator = " | ";

    // "Which application did this happen in": the application the letter's events
    // name most often.
    public static string ApplicationLabel(IEnumerable<string> clusterHashes, IReadOnlyDictionary<string, string> textByHash)
    {
        var counter = new FirstSeenCounter<string>();
        foreach (var hash in clusterHashes)
        {
            // A hash with no text splits into a single empty field, so it adds nothing to the
            // count.
            var fields = textByHash.GetValueOrDefault(hash, "").Split(FieldSeparator);
            if (fields.Length > 1 && fields[1].Trim().Length > 0)
            {
                counter.Add(fields[1].Trim());
            }
        }
        // No event naming an application gives "" rather than null.
        return counter.MostCommon() ?? "";
    }

    // The caption is the Name of the control the event landed on. Empty when the
    // capture had none to take.
    public static string EventCaption(string eventText)
    {
        var fields = eventText.Split(FieldSeparator);
        return fields.Length > 3 ? fields[3].Trim() : "";
    }

    // The control's role falls back to the kind of action when the control is unknown,
    // so a letter clicked only in chrome still carries something.
    public static string EventRole(string eventText)
    {
        var fields = eventText.Split(FieldSeparator);
        // With fewer than three fields there is no action or target to fall back on, so
        // ControlRoles is not asked.
        if (fields.Length < 3)
        {
            return "";
        }
        var action = fields[0].Trim();
        var target = fields[2].Trim();
        return ControlRoles.ControlRole(fields.Length > 4 ? fields[4].Trim() : "", target, action);
    }

    // The captions a letter dealt with, most worked first, kept to the five most.
    public static IReadOnlyList<(string Value, int Mass)> CaptionProfile(IReadOnlyList<string> texts, IReadOnlyList<int> weights, int top = CaptionsShown)
    {
        // Insertion order is kept, and the descending sort in Ranked is stable, so captions of
        // equal weight stay in first-seen order. The comparison is ordinal, so captions differing
        // only in case count separately.
        var totals = new OrderedDictionary<string, int>(StringComparer.Ordinal);
        // Texts or weights beyond the shorter of the two lists are ignored.
        for (var position = 0; position < Math.Min(texts.Count, weights.Count); position++)
        {
            var caption = EventCaption(texts[position]);
            if (caption.Length > 0)
            {
                totals[caption] = totals.GetValueOrDefault(caption) + weights[position];
            }
        }
        return Ranked(totals, top);
    }

    // The role behind the letter's most worked caption: the control it dealt with most,
    // named by the role that control plays.
    public static string DominantRole(IReadOnlyList<string> texts, IReadOnlyList<int> weights, IReadOnlyList<(string Value, int Mass)> captions)
    {
        if (captions.Count == 0)
        {
            return "";
        }
        var dominant = captions[0].Value;
        // Starting below zero lets even a zero-weight event supply the role.
        var mass = -1;
        var role = "";
        for (var position = 0; position < Math.Min(texts.Count, weights.Count); position++)
        {
            // The role comes from the single heaviest event carrying that caption, not from a sum
            // per role. With equal weights the first such event wins.
            if (weights[position] > mass && EventCaption(texts[position]) == dominant)
            {
                mass = weights[position];
                role = EventRole(texts[position]);
            }
        }
        return role;
    }

    // The places a letter's work was done, weighed by the work done there. With a known
    // amount of work, a place below the mention floor is left out.
    public static IReadOnlyList<(string Value, int Mass)> PlaceProfile(IReadOnlyList<string> clusterHashes, IReadOnlyList<int> weights, Func<string, string> placeOf, int work = 0, int top = 5)
    {
        var totals = new OrderedDictionary<string, int>(StringComparer.Ordinal);
        for (var position = 0; position < Math.Min(clusterHashes.Count, weights.Count); position++)
        {
            var place = placeOf(clusterHashes[position]);
            if (place.Length > 0)
            {
                totals[place] = totals.GetValueOrDefault(place) + weights[position];
            }
        }
        // Zero work means the amount is unknown, and every place is kept. With work 200 the floor
        // is 20.0, so a place of mass 19 is dropped.
        if (work != 0)
        {
            var floor = MentionFloor * work;
            var kept = new OrderedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var (value, mass) in totals)
            {
                if (mass >= floor)
                {
                    kept[value] = mass;
                }
            }
            totals = kept;
        }
        return Ranked(totals, top);
    }

    // The captions a profile may say, held to the same mention floor as its places.
    public static IReadOnlyList<(string Value, int Mass)> HeavyEnough(IReadOnlyList<(string Value, int Mass)> captions, LetterForNaming letter)
    {
        if (letter.Work == 0)
        {
            return captions;
        }
        return captions.Where(pair => pair.Mass >= MentionFloor * letter.Work).ToList();
    }

    private static IReadOnlyList<(string Value, int Mass)> Ranked(OrderedDictionary<string, int> totals, int top)
    {
        if (totals.Count == 0)
        {
            return [];
        }
        // Example: masses A 60, B 30, C 10 reach 0.9 of 100 at B. The lightest kept mass is 30, so
        // C is cut before the top is taken.
        var ordered = totals.OrderByDescending(pair => pair.Value).ToList();
        var (values, weights) = LetterSamples.WithoutOutliers(ordered.Select(pair => pair.Key).ToList(), ordered.Select(pair => pair.Value).ToList(), 0.9);
        return values.Zip(weights, (caption, mass) => (caption, mass)).OrderByDescending(pair => pair.Item2).Take(top).ToList();
    }
}
