/*
 * Answers free-text help questions by scoring every entry of HelpKnowledgeBase.All against the
 * question and packing the result into a HelpAskResponse, and also lists the same entries as
 * grouped catalog sections. Answer normalizes and tokenizes the question and derives optional tab
 * and kind hints. It then routes to a catalog listing, a fallback, a combined answer over several
 * topics, or a single-topic answer. Scoring adds fixed weights for hint matches, whole-title
 * containment, alias substrings and per-token hits, plus boosts for a few phrases. Nothing is
 * stored between calls, and the static lookup tables are only read.
 */
using System.Linq;

namespace RensaVel.Server;

/// <summary>
/// RensaVel help assistant — answers questions about report KPIs, charts, Overview, and app workflows.
/// </summary>
public static class HelpAssistantService
{
    /// <summary>
    /// Tokenize drops these words case-insensitively after splitting, so "How does match rate
    /// work?" yields only the tokens "match", "rate" and "work".
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "are", "but", "not", "you", "all", "can", "how", "what", "why",
        "when", "where", "does", "with", "from", "this", "that", "have", "about", "into", "any",
        "tell", "explain", "show", "use", "using", "mean", "means", "definition", "define"
    };

    /// <summary>
    /// Maps user words to tab keys for DetectTabHint, which only tries aliases of four or more
    /// characters and matches them as word prefixes. That means "lan" and "kpi" never produce a
    /// hint there, and "reports" still hints "report".
    /// </summary>
    private static readonly Dictionary<string, string> TabAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["overview"] = "overview",
        ["dashboard"] = "overview",
        ["fingerprint"] = "fingerprint",
        ["identify"] = "identify",
        ["library"] = "library",
        ["streams"] = "streams",
        ["stream"] = "streams",
        ["monitor"] = "monitor",
        ["recording"] = "recording",
        ["results"] = "results",
        ["view"] = "results",
        ["report"] = "report",
        ["heatmap"] = "report",
        ["about"] = "about",
        ["license"] = "about",
        ["settings"] = "settings",
        ["lan"] = "settings",
        ["analytics"] = "report",
        ["kpi"] = "report",
        ["chart"] = "report",
        ["graph"] = "report"
    };

    public static IReadOnlyList<string> SuggestedQuestions => HelpKnowledgeBase.SuggestedQuestions;

    /// <summary>
    /// Matched is false only on the Fallback path. Confidence is fixed per path: 0.92 for a
    /// catalog, 0.78 for several topics, 0.55–0.98 for a single topic and 0.25 for a fallback.
    /// PageTab is null only on the fallback.
    /// </summary>
    public sealed record HelpAskResponse(
        bool Matched,
        string Title,
        string Summary,
        IReadOnlyList<string> Steps,
        IReadOnlyList<string> Tips,
        IReadOnlyList<string> Related,
        double Confidence,
        string Source,
        string? PageTab,
        string AiPreamble);

    public sealed record HelpCatalogSection(string Heading, IReadOnlyList<HelpCatalogItem> Items);

    public sealed record HelpCatalogItem(
        string Question,
        string Summary,
        string Tab,
        string Kind);

    /// <summary>
    /// Null or whitespace filters are ignored, and set filters compare case-insensitively. Topics
    /// are grouped by each distinct (Tab, Kind) pair and ordered by TabSortKey then KindSortKey.
    /// Because OrderBy is stable, tabs sharing sort key 10 keep their first-seen order. A heading
    /// reads like "Report · KPI (5)".
    /// </summary>
    public static IReadOnlyList<HelpCatalogSection> GetCatalog(string? tab = null, string? kind = null)
    {
        var topics = HelpKnowledgeBase.All.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(tab))
            topics = topics.Where(e => string.Equals(e.Tab, tab, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(kind))
            topics = topics.Where(e => string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase));

        return topics
            .GroupBy(e => (e.Tab, e.Kind))
            .OrderBy(g => TabSortKey(g.Key.Tab))
            .ThenBy(g => KindSortKey(g.Key.Kind))
            .Select(g => new HelpCatalogSection(
                $"{TabDisplayName(g.Key.Tab)} · {KindDisplayName(g.Key.Kind)} ({g.Count()})",
                g.OrderBy(e => e.Question)
                    .Select(e => new HelpCatalogItem(e.Question, e.Summary, e.Tab, e.Kind))
                    .ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Order matters here: hints feed both the catalog path and the ranking, and the catalog check
    /// runs before any scoring so list requests never fall into topic matching.
    /// </summary>
    public static HelpAskResponse Answer(string? question)
    {
        var normalized = NormalizeQuestion(question);
        var tokens = Tokenize(normalized);
        // Input that is only stop words but at least two characters long, such as "how", is not
        // rejected here. It goes on to the catalog check and ranking, where only hint and alias
        // weights can score.
        if (tokens.Count == 0 && normalized.Length < 2)
            return Fallback();

        var tabHint = DetectTabHint(normalized);
        var kindHint = DetectKindHint(normalized);

        // User wants the full catalog / list of everything
        if (IsCatalogRequest(normalized))
            return BuildCatalogAnswer(normalized, tabHint, kindHint);

        var ranked = RankTopics(tokens, normalized, tabHint, kindHint);
        // A score below 2 is treated as no match, so a topic whose only link is one body-text
        // token hit (worth 1) is rejected.
        if (ranked.Count == 0 || ranked[0].Score < 2)
            return Fallback(normalized);

        var (best, bestScore) = ranked[0];
        // At most the top four topics are merged into one answer.
        if (ranked.Count > 1 && ShouldComposeMulti(ranked))
            return ComposeMultiAnswer(ranked.Take(4).ToList(), normalized);

        return SingleAnswer(best, bestScore);
    }

    /// <summary>
    /// All checks are plain substring tests, so words that merely contain a trigger also count. For
    /// example, "small chart" contains "all " and "chart" and is treated as a catalog request.
    /// </summary>
    private static bool IsCatalogRequest(string q)
    {
        var lower = q.ToLowerInvariant();
        if (lower.Contains("catalog") || lower.Contains("index"))
            return true;
        if (lower.Contains("list all") || lower.Contains("list every") || lower.Contains("show all") ||
            lower.Contains("show every"))
            return true;
        if (lower.Contains("all ") || lower.Contains("every "))
        {
            if (lower.Contains("kpi") || lower.Contains("chart") || lower.Contains("graph") ||
                lower.Contains("process") || lower.Contains("metric") || lower.Contains("table"))
                return true;
        }

        if (lower.Contains("what kpis") || lower.Contains("what charts") ||
            lower.Contains("which kpis") || lower.Contains("which charts"))
            return true;
        if (lower.Contains("explain report") && (lower.Contains("all") || lower.Contains("everything")))
            return true;
        return false;
    }

    /// <summary>
    /// An explicit kind hint narrows the pool first. The keyword chain after it only applies when
    /// no kind hint was found.
    /// </summary>
    private static HelpAskResponse BuildCatalogAnswer(string normalized, string? tabHint, string? kindHint)
    {
        IEnumerable<HelpKnowledgeBase.Topic> pool = HelpKnowledgeBase.All;
        if (tabHint != null)
            pool = pool.Where(e => string.Equals(e.Tab, tabHint, StringComparison.OrdinalIgnoreCase));
        if (kindHint != null)
            pool = pool.Where(e => string.Equals(e.Kind, kindHint, StringComparison.OrdinalIgnoreCase));
        else if (normalized.Contains("kpi", StringComparison.OrdinalIgnoreCase))
            pool = pool.Where(e => e.Kind == "kpi");
        else if (normalized.Contains("chart", StringComparison.OrdinalIgnoreCase) ||
                 normalized.Contains("graph", StringComparison.OrdinalIgnoreCase))
            pool = pool.Where(e => e.Kind == "chart");
        else if (normalized.Contains("process", StringComparison.OrdinalIgnoreCase) ||
                 normalized.Contains("workflow", StringComparison.OrdinalIgnoreCase))
            pool = pool.Where(e => e.Kind == "workflow");
        else if (normalized.Contains("table", StringComparison.OrdinalIgnoreCase))
            pool = pool.Where(e => e.Kind == "table");

        // Sorting here is alphabetical by the raw tab key, unlike GetCatalog, which uses
        // TabSortKey.
        var list = pool.OrderBy(e => e.Tab).ThenBy(e => e.Kind).ThenBy(e => e.Question).ToList();
        // When the filters leave nothing, the whole knowledge base is listed instead of returning
        // an empty catalog.
        if (list.Count == 0)
            list = HelpKnowledgeBase.All.OrderBy(e => e.Tab).ThenBy(e => e.Kind).ThenBy(e => e.Question).ToList();

        var steps = new List<string>();
        string? currentSection = null;
        // Since the list is sorted by Tab then Kind, each tab/kind pair is contiguous, and a "── "
        // header line is added only when the label changes.
        foreach (var t in list)
        {
            var section = TabDisplayName(t.Tab) + " · " + KindDisplayName(t.Kind);
            if (section != currentSection)
            {
                currentSection = section;
                steps.Add("── " + section);
            }

            steps.Add("• " + StripTopicPrefix(t.Question) + " — " + t.Summary);
        }

        steps.Add("Ask any item by name for the full step-by-step explanation (e.g. \"Match rate KPI\" or \"Daily trend chart\").");

        // The title prefers the kind scope, then the tab scope, then the whole catalog.
        var scope = kindHint != null
            ? "All " + KindDisplayName(kindHint) + " topics"
            : tabHint != null
                ? "All topics on " + TabDisplayName(tabHint)
                : "Complete RensaVel knowledge catalog";

        return new HelpAskResponse(
            Matched: true,
            Title: scope,
            Summary: $"Listed {list.Count} topics. Each line is a short definition; ask me one by name for full detail.",
            Steps: steps,
            Tips: new[]
            {
                "Try: \"KPI: Match rate\" or \"Chart: Hourly distribution\" or \"Live monitor process\".",
            },
            Related: list.Take(8).Select(e => StripTopicPrefix(e.Question)).ToArray(),
            Confidence: 0.92,
            Source: "RensaVel AI · knowledge catalog",
            PageTab: tabHint ?? "report",
            AiPreamble: "Here is the full catalog for your question. I can expand any single item if you ask by name:");
    }

    /// <summary>
    /// For each ranked topic this adds a "── " title line, its summary and at most three indented
    /// steps. It also collects up to two related entries per topic, which are then de-duplicated
    /// case-insensitively and capped at six. The page tab comes from the top-ranked topic.
    /// </summary>
    private static HelpAskResponse ComposeMultiAnswer(
        IReadOnlyList<(HelpKnowledgeBase.Topic Topic, int Score)> ranked,
        string normalized)
    {
        var steps = new List<string>();
        var related = new List<string>();

        foreach (var (topic, _) in ranked)
        {
            steps.Add("── " + topic.Question);
            steps.Add(topic.Summary);
            foreach (var s in topic.Steps.Take(3))
                steps.Add("  · " + s);
            // Related may be null on a topic, so it is checked before taking entries.
            if (topic.Related != null)
                related.AddRange(topic.Related.Take(2));
        }

        return new HelpAssistantService.HelpAskResponse(
            Matched: true,
            Title: "Several related topics",
            Summary: $"Your question touches {ranked.Count} areas. Summaries below — ask one topic alone for the fullest answer.",
            Steps: steps,
            Tips: new[] { "Rephrase with one KPI or chart name for a single focused answer." },
            Related: related.Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToArray(),
            Confidence: 0.78,
            Source: "RensaVel AI · knowledge base",
            PageTab: ranked[0].Topic.Tab,
            AiPreamble: "I matched multiple topics to your question:");
    }

    /// <summary>
    /// Tips and Related fall back to empty arrays when the topic has none, so callers never receive
    /// null lists.
    /// </summary>
    private static HelpAssistantService.HelpAskResponse SingleAnswer(
        HelpKnowledgeBase.Topic best,
        int bestScore)
    {
        // Confidence rises 0.04 per score point from 0.55. A score of 5 gives 0.75 and a score of
        // 10 gives 0.95; any score of 11 or more gives 0.99 or more and is capped to 0.98.
        var confidence = Math.Min(0.98, 0.55 + bestScore * 0.04);
        var tabName = TabDisplayName(best.Tab);
        var preamble = $"Here is a detailed explanation of **{StripTopicPrefix(best.Question)}** ({KindDisplayName(best.Kind)} on **{tabName}**).";

        return new HelpAssistantService.HelpAskResponse(
            Matched: true,
            Title: best.Question,
            Summary: best.Summary,
            Steps: best.Steps,
            Tips: best.Tips ?? Array.Empty<string>(),
            Related: best.Related ?? Array.Empty<string>(),
            Confidence: confidence,
            Source: "RensaVel AI · knowledge base",
            PageTab: best.Tab,
            AiPreamble: preamble);
    }

    /// <summary>
    /// Several topics are merged only when the runner-up is within 85% of the leader and the leader
    /// is below 25. With top 20 and second 17 they merge (17 ≥ 17). With top 20 and second 16, or
    /// top 30 and second 29, the single best topic is returned.
    /// </summary>
    private static bool ShouldComposeMulti(IReadOnlyList<(HelpKnowledgeBase.Topic Topic, int Score)> ranked)
    {
        if (ranked.Count < 2)
            return false;
        var top = ranked[0].Score;
        var second = ranked[1].Score;
        return second >= top * 0.85 && top < 25;
    }

    /// <summary>
    /// Only topics with a positive score are kept. The descending sort is stable, so tied topics
    /// keep their knowledge-base order.
    /// </summary>
    private static List<(HelpKnowledgeBase.Topic Topic, int Score)> RankTopics(
        IReadOnlyList<string> tokens,
        string normalized,
        string? tabHint,
        string? kindHint)
    {
        var q = normalized.ToLowerInvariant();
        var ranked = new List<(HelpKnowledgeBase.Topic Topic, int Score)>();

        foreach (var entry in HelpKnowledgeBase.All)
        {
            var score = ScoreTopic(tokens, q, entry, tabHint, kindHint);
            if (score > 0)
                ranked.Add((entry, score));
        }

        return ranked.OrderByDescending(x => x.Score).ToList();
    }

    /// <summary>
    /// Scores one topic by summing independent weights; nothing is capped or normalized. Take a
    /// topic titled "KPI: Match rate" with tags "match" and "rate" and no aliases, and the question
    /// "what does match rate mean?". The title hit gives 18. The tokens "match" and "rate" each
    /// earn 5 (tags) + 5 (stripped title) + 3 (title) + 1 (body) = 14. The "match rate" boost adds
    /// 14, for a total of 60.
    /// </summary>
    private static int ScoreTopic(
        IReadOnlyList<string> tokens,
        string q,
        HelpKnowledgeBase.Topic t,
        string? tabHint,
        string? kindHint)
    {
        var score = 0;
        var tagHay = string.Join(' ', t.Tags);
        var aliasHay = string.Join(' ', t.Aliases);
        var bodyHay = (t.Question + " " + t.Summary + " " + string.Join(' ', t.Steps)).ToLowerInvariant();
        var questionLower = t.Question.ToLowerInvariant();
        var stripped = StripTopicPrefix(t.Question).ToLowerInvariant();

        // A tab hint match adds 6 and a kind hint match adds 8, so hints can lift an otherwise
        // weak topic past the threshold of 2.
        if (tabHint != null && string.Equals(t.Tab, tabHint, StringComparison.OrdinalIgnoreCase))
            score += 6;
        if (kindHint != null && string.Equals(t.Kind, kindHint, StringComparison.OrdinalIgnoreCase))
            score += 8;

        // The +18 applies once even when the title has no prefix and both strings are equal.
        if (q.Contains(questionLower, StringComparison.Ordinal) || q.Contains(stripped, StringComparison.Ordinal))
            score += 18;

        // Aliases shorter than three characters are skipped. A long alias (six or more characters)
        // found anywhere in the question earns 14 and a shorter one 9.
        foreach (var alias in t.Aliases)
        {
            if (alias.Length < 3)
                continue;
            if (q.Contains(alias.ToLowerInvariant(), StringComparison.Ordinal))
                score += alias.Length >= 6 ? 14 : 9;
        }

        // Tokens are matched as substrings, so "rate" also hits a word like "accurate". A token
        // present in all five places earns 20.
        foreach (var token in tokens)
        {
            if (tagHay.Contains(token, StringComparison.OrdinalIgnoreCase))
                score += 5;
            if (aliasHay.Contains(token, StringComparison.OrdinalIgnoreCase))
                score += 6;
            if (stripped.Contains(token, StringComparison.Ordinal))
                score += 5;
            if (questionLower.Contains(token, StringComparison.Ordinal))
                score += 3;
            if (bodyHay.Contains(token, StringComparison.Ordinal))
                score += 1;
        }

        // Prefer heatmap topics for heatmap questions.
        if (q.Contains("heatmap", StringComparison.Ordinal) && t.Tags.Contains("heatmap"))
            score += 12;

        // These boosts require elements of Tags equal to the words, not just a substring inside
        // the tag text.
        if (q.Contains("match rate", StringComparison.Ordinal) &&
            t.Tags.Contains("match") && t.Tags.Contains("rate"))
            score += 14;

        if (q.Contains("quiet hour", StringComparison.Ordinal) && t.Tags.Contains("quiet"))
            score += 12;

        return score;
    }

    /// <summary>
    /// The summary wording differs depending on whether a question was given, and the question is
    /// echoed back only in the non-empty case.
    /// </summary>
    private static HelpAssistantService.HelpAskResponse Fallback(string? normalized = null)
    {
        var hint = string.IsNullOrWhiteSpace(normalized)
            ? "Ask about any KPI, chart, or process — e.g. \"Match rate\", \"Daily trend chart\", \"Live monitor process\", or \"List all Report KPIs\"."
            : $"No exact match for \"{normalized}\". Try a KPI name (Match rate, Peak hour), chart (Heatmap, Hourly distribution), or \"List all Report charts\".";

        return new HelpAssistantService.HelpAskResponse(
            Matched: false,
            Title: "Ask by name or browse the catalog",
            Summary: hint,
            Steps: Array.Empty<string>(),
            Tips: new[]
            {
                "Say \"List all Report KPIs\" for every metric definition.",
                "Say \"Report tab — full guide\" for the whole analytics page.",
            },
            Related: SuggestedQuestions.Take(6).ToArray(),
            Confidence: 0.25,
            Source: "RensaVel AI · knowledge base",
            PageTab: null,
            AiPreamble: "I cover every Report KPI, chart, Overview metric, and major workflow. Try one of these:");
    }

    /// <summary>
    /// Multiplication-style signs become "x" and dashes become spaces before tokenizing. For
    /// example, "Report tab — full guide" splits into "report", "tab", "full" and "guide".
    /// </summary>
    private static string NormalizeQuestion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        return text.Trim()
            .Replace('×', 'x')
            .Replace('✕', 'x')
            .Replace('—', ' ')
            .Replace('–', ' ');
    }

    /// <summary>
    /// The first alias found while enumerating TabAliases wins. The two-word phrase checks after
    /// the loop catch "heat map" and "day of week", which no single alias covers.
    /// </summary>
    private static string? DetectTabHint(string normalized)
    {
        var q = normalized.ToLowerInvariant();
        var words = Tokenize(normalized);
        foreach (var (alias, tab) in TabAliases)
        {
            if (alias.Length >= 4 && words.Any(w => w.StartsWith(alias, StringComparison.Ordinal)))
                return tab;
        }

        if (q.Contains("day of week", StringComparison.Ordinal) || q.Contains("day-of-week", StringComparison.Ordinal))
            return "report";
        if (q.Contains("heatmap", StringComparison.Ordinal) || q.Contains("heat map", StringComparison.Ordinal))
            return "report";

        return null;
    }

    /// <summary>
    /// The checks run in a fixed order, so "chart of kpis" hints "kpi". They are also substring
    /// tests, so "stable" contains "table" and hints "table".
    /// </summary>
    private static string? DetectKindHint(string normalized)
    {
        var q = normalized.ToLowerInvariant();
        if (q.Contains("kpi", StringComparison.Ordinal) || q.Contains("metric", StringComparison.Ordinal))
            return "kpi";
        if (q.Contains("chart", StringComparison.Ordinal) || q.Contains("graph", StringComparison.Ordinal))
            return "chart";
        if (q.Contains("process", StringComparison.Ordinal) || q.Contains("workflow", StringComparison.Ordinal))
            return "workflow";
        if (q.Contains("table", StringComparison.Ordinal))
            return "table";
        return null;
    }

    /// <summary>
    /// Keys not listed here display as "Application".
    /// </summary>
    private static string TabDisplayName(string tab) =>
        tab switch
        {
            "overview" => "Overview",
            "fingerprint" => "Fingerprint",
            "identify" => "Identify",
            "library" => "Library",
            "streams" => "Streams",
            "monitor" => "Monitor",
            "recording" => "Recording",
            "results" => "View Results",
            "report" => "Report",
            "about" => "About",
            "settings" => "Settings / LAN",
            "process" => "Processes",
            _ => "Application"
        };

    private static string KindDisplayName(string kind) =>
        kind switch
        {
            "kpi" => "KPI",
            "chart" => "Chart",
            "table" => "Table",
            "workflow" => "Process",
            "tab" => "Tab guide",
            "feature" => "Feature",
            _ => "Topic"
        };

    /// <summary>
    /// Report sorts first, and every tab not listed shares key 10.
    /// </summary>
    private static int TabSortKey(string tab) =>
        tab switch
        {
            "report" => 0,
            "overview" => 1,
            "process" => 2,
            "monitor" => 3,
            "streams" => 4,
            _ => 10
        };

    private static int KindSortKey(string kind) =>
        kind switch
        {
            "kpi" => 0,
            "chart" => 1,
            "table" => 2,
            "workflow" => 3,
            "tab" => 4,
            _ => 5
        };

    /// <summary>
    /// Only the first matching prefix is removed, case-insensitively, so "kpi: Match rate" becomes
    /// "Match rate".
    /// </summary>
    private static string StripTopicPrefix(string question)
    {
        foreach (var prefix in new[] { "KPI: ", "Chart: ", "Table: " })
        {
            if (question.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return question[prefix.Length..];
        }

        return question;
    }

    /// <summary>
    /// Text is lowercased and split on whitespace and punctuation. One-character pieces and stop
    /// words are dropped, and duplicates are removed. For example, "Match-rate KPI?" becomes
    /// "match", "rate" and "kpi".
    /// </summary>
    private static List<string> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();

        return text.ToLowerInvariant()
            .Split([' ', '\t', '\n', '\r', ',', '.', '?', '!', ';', ':', '-', '_', '/', '(', ')'],
                StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 1 && !StopWords.Contains(w))
            .Distinct()
            .ToList();
    }
}
