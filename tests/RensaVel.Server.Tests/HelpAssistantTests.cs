/*
 * Calls HelpAssistantService directly. It checks how free-text questions are matched to answers: a
 * KPI question, the KPI listing, the whole catalogue and an unmatched question. It also checks
 * that GetCatalog filters its items by tab and by kind.
 */
namespace RensaVel.Server.Tests;

public class HelpAssistantTests
{
    [Fact]
    public void MatchRate_IsAnsweredWithTheMatchRateKpi()
    {
        // The answer is chosen from this free text alone, so the test pins the title and page tab
        // that this wording must map to.
        var answer = HelpAssistantService.Answer("match rate");

        Assert.True(answer.Matched);
        Assert.Equal("KPI: Match rate", answer.Title);
        Assert.Equal("report", answer.PageTab);
    }

    [Fact]
    public void ListAllReportKpis_ReturnsTheKpiCatalogue()
    {
        var answer = HelpAssistantService.Answer("list all report KPIs");

        Assert.True(answer.Matched);
        Assert.Equal("All KPI topics", answer.Title);
        // The KPI listing must contain the match-rate bullet but not the one starting "Daily
        // trend". That shows it is a filtered list, not every catalogue entry.
        Assert.Contains(answer.Steps, s => s.StartsWith("• Match rate — "));
        Assert.DoesNotContain(answer.Steps, s => s.StartsWith("• Daily trend"));
    }

    [Fact]
    public void WholeCatalogue_ShowsEachSectionHeaderOnce()
    {
        // Section headers are the steps that start with the "── " marker. Every other step is an
        // item.
        var headers = HelpAssistantService.Answer("catalog").Steps.Where(s => s.StartsWith("── ")).ToList();

        Assert.True(headers.Count > 1);
        // Equal counts before and after Distinct mean no header text appears twice.
        Assert.Equal(headers.Distinct().Count(), headers.Count);
    }

    [Fact]
    public void NonsenseQuestion_GetsTheFallback()
    {
        var answer = HelpAssistantService.Answer("blorp wuggle");

        Assert.False(answer.Matched);
        Assert.Empty(answer.Steps);
        // The fallback offers the first six suggested questions, in their order, as related
        // questions.
        Assert.Equal(HelpAssistantService.SuggestedQuestions.Take(6), answer.Related);
    }

    /// <summary>
    /// The three cases cover both filters together, tab only and kind only. A null argument means
    /// that field is not checked in the assertion below.
    /// </summary>
    [Theory]
    [InlineData("report", "chart")]
    [InlineData("overview", null)]
    [InlineData(null, "workflow")]
    public void GetCatalog_FiltersByTabAndKind(string? tab, string? kind)
    {
        // Sections are flattened, so every item of every returned section is checked.
        var items = HelpAssistantService.GetCatalog(tab, kind).SelectMany(s => s.Items).ToList();

        Assert.NotEmpty(items);
        Assert.All(items, item =>
        {
            if (tab is not null) Assert.Equal(tab, item.Tab);
            if (kind is not null) Assert.Equal(kind, item.Kind);
        });
    }
}
