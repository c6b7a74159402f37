/*
 * Checks PresentationLocale on its own. Each test passes a catalog root, a data root and a system
 * tag. Catalog writes languages.json with a set write time. Tests that write no catalog show that
 * pt-BR and en-US are still known, matched from the system tag or a saved preference. With the
 * valid catalog, messages are looked up by their pt-BR text, iw reaches he-IL, and he-IL is
 * right-to-left. A catalog refused on a later load leaves the earlier one in use. CompleteReport
 * accepts only a report whose marked JSON block has schema 2 and nothing after the closing line.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// Each locale is made with an explicit system tag and its own catalog root and data root.
/// </summary>
public class PresentationLocaleTests : IDisposable
{
    /// <summary>
    /// The first language, pt-BR, is the key column; each messages row lists one text per language
    /// in the same order.
    /// </summary>
    private const string Valid = "{\"languages\":[\"pt-BR\",\"en-US\",\"he-IL\",\"zh-TW\"],"
        + "\"messages\":[[\"Fechar\",\"Close\",\"סגור\",\"關閉\"],[\"Abrir {0}\",\"Open {0}\",\"פתח {0}\",\"打開 {0}\"]],"
        + "\"aliases\":{\"iw\":\"he-IL\"},\"locale_metadata\":{\"he-IL\":{\"direction\":\"rtl\"}}}";
    private readonly string root = Path.Combine(Path.GetTempPath(), "locale-" + Guid.NewGuid().ToString("N"));
    private readonly string data;

    public PresentationLocaleTests() { data = Path.Combine(root, "data"); Directory.CreateDirectory(data); }

    public void Dispose() { Directory.Delete(root, true); }

    private void Catalog(string json, int minute)
    {
        string path = Path.Combine(root, "languages.json");
        File.WriteAllText(path, json);
        // Minute 0 and minute 1 give the first and second catalogs different write times as well
        // as different contents.
        File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1, 0, minute, 0, DateTimeKind.Utc));
    }

    [Theory]
    [InlineData("PT_br", "pt-BR")]
    [InlineData("en-AU", "en-US")]
    public void SystemTagsMatchByCaseUnderscoresAndRegion(string system, string expected)
    {
        // No catalog is written here, yet case and underscores are ignored ("PT_br" gives pt-BR),
        // and an unknown region falls back to its language ("en-AU" gives en-US).
        Assert.Equal(expected, new PresentationLocale(root, data, system).Language);
    }

    [Fact]
    public void ChineseScriptGoesOnlyToItsOwnLocale()
    {
        Catalog(Valid, 0);
        var locale = new PresentationLocale(root, data, "en-US");
        // A Simplified script tag is refused even with the TW region, while "zh-Hant" alone
        // reaches zh-TW.
        Assert.False(locale.SetLanguage("zh-Hans-TW"));
        Assert.True(locale.SetLanguage("zh-Hant"));
        Assert.Equal("zh-TW", locale.Language);
    }

    [Fact]
    public void ValidCatalogTranslatesWithAliasesAndDirection()
    {
        Catalog(Valid, 0);
        var locale = new PresentationLocale(root, data, "en-US");
        // en-US is the second column, so "Fechar" becomes "Close".
        Assert.Equal("Close", locale.T("Fechar"));
        Assert.False(locale.RightToLeft);
        // iw is not listed in languages; it is accepted only through the aliases map.
        Assert.True(locale.SetLanguage("iw"));
        Assert.Equal("he-IL", locale.Language);
        Assert.True(locale.RightToLeft);
        Assert.Equal("סגור", locale.T("Fechar"));
    }

    [Theory]
    [InlineData("{\"languages\":[\"pt-BR\",\"en-US\"],\"messages\":[[\"Fechar\",\"Shut\"],[\"Abrir {0}\",\"Open {1}\"]]}")]
    [InlineData("{\"languages\":[\"en-US\",\"pt-BR\"],\"messages\":[[\"Fechar\",\"Shut\"]]}")]
    [InlineData("{\"languages\":[\"pt-BR\",\"en-US\"],\"messages\":[[\"Fechar\",\"Shut\"]],\"aliases\":null}")]
    [InlineData("{\"languages\":[\"pt-BR\",\"en-US\"],\"messages\":[[\"Fechar\",\"Shut\"]],\"locale_metadata\":null}")]
    public void RefusedCatalogKeepsThePreviousOne(string refused)
    {
        Catalog(Valid, 0);
        var locale = new PresentationLocale(root, data, "en-US");
        Catalog(refused, 1);
        // The iw alias and the Hebrew text come only from the valid catalog, so passing here shows
        // the refused one was not loaded.
        Assert.True(locale.SetLanguage("iw"));
        Assert.Equal("סגור", locale.T("Fechar"));
    }

    [Fact]
    public void SavedPreferenceChoosesTheLanguage()
    {
        // The saved pt-BR preference in the data root wins over the en-US system tag.
        File.WriteAllText(Path.Combine(data, "display-preferences.json"), "{\"language\":\"pt-BR\"}");
        Assert.Equal("pt-BR", new PresentationLocale(root, data, "en-US").Language);
    }

    [Fact]
    public void SetLanguageReportsAChangeAndRefusesAnUnknownTag()
    {
        var locale = new PresentationLocale(root, data, "en-US");
        Assert.True(locale.SetLanguage("pt-BR"));
        // Choosing the current language again returns false, as no change happened.
        Assert.False(locale.SetLanguage("pt-BR"));
        // An unknown tag returns false and leaves pt-BR in place.
        Assert.False(locale.SetLanguage("xx-YY"));
        Assert.Equal("pt-BR", locale.Language);
    }

    private static string Report(string json, string tail = "")
    {
        // The report is a text line, the JSON between BEGIN and END markers, and the closing line,
        // all joined by CRLF, with tail appended after the closing line.
        return "Relatório\r\nBEGIN_PC_MONITOR_JSON\r\n" + json + "\r\nEND_PC_MONITOR_JSON\r\nFIM DO RELATÓRIO COMPLETO" + tail;
    }

    [Fact]
    public void CompleteReportAcceptsTheClosingMarkerAndItsBlock()
    {
        Assert.True(PresentationLocale.CompleteReport(Report("{\"schema_version\":2,\"current_record\":{},\"diagnosis\":[]}")));
    }

    [Theory]
    [InlineData("{\"schema_version\":2,\"current_record\":{},\"diagnosis\":[]}", "\n")]
    [InlineData("{\"schema_version\":3,\"current_record\":{},\"diagnosis\":[]}", "")]
    [InlineData("", "")]
    public void CompleteReportRefusesTrailingTextAnotherSchemaOrAnEmptyBlock(string json, string tail)
    {
        Assert.False(PresentationLocale.CompleteReport(Report(json, tail)));
    }
}
