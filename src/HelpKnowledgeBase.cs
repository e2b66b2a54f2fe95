/*
 * Holds the help assistant's topic records and its suggested questions. The topic list is taken
 * from HelpKnowledgeCatalog when the type initializes.
 */
namespace RensaVel.Server;

/// <summary>Help topics served by <see cref="HelpAssistantService"/>; the content lives in <see cref="HelpKnowledgeCatalog"/>.</summary>
internal static class HelpKnowledgeBase
{
    /// <summary>
    /// Primary-constructor parameters are copied into get-only properties, so a Topic's fields
    /// cannot be reassigned after construction. Tips and related default to null when omitted.
    /// </summary>
    internal sealed class Topic(
        string tab,
        string kind,
        string[] tags,
        string[] aliases,
        string question,
        string summary,
        string[] steps,
        string[]? tips = null,
        string[]? related = null)
    {
        public string Tab { get; } = tab;
        public string Kind { get; } = kind;
        public string[] Tags { get; } = tags;
        public string[] Aliases { get; } = aliases;
        public string Question { get; } = question;
        public string Summary { get; } = summary;
        public string[] Steps { get; } = steps;
        public string[]? Tips { get; } = tips;
        public string[]? Related { get; } = related;
    }

    /// <summary>
    /// Read once from the catalog. Every caller shares the same list instance.
    /// </summary>
    internal static IReadOnlyList<Topic> All { get; } = HelpKnowledgeCatalog.All;

    /// <summary>
    /// A fixed list of prompts offered to users; it does not depend on the topics.
    /// </summary>
    internal static IReadOnlyList<string> SuggestedQuestions { get; } =
    [
        "KPI: Match rate",
        "Chart: Hourly distribution",
        "Chart: Hour × Day-of-week heatmap",
        "Live monitor process (end-to-end)",
        "List all Report KPIs",
    ];
}
