/*
 * Renders a help page that sends users to external documentation: a heading and intro, a card
 * linking to the documentation root, then one card per entry in the static Sections table, each
 * listing its articles as links. BuildRenderTree writes the outer container itself and passes the
 * same RenderTreeBuilder to static helpers. Each helper must close every element it opens before
 * it returns. Sequence numbers are fixed per call site and rise in source order across the
 * helpers, which lets Blazor's diff match nodes between renders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PelvoTor.Components.Pages;

/// <summary>
/// Reaching the /help route requires the "help" authorization policy.
/// </summary>
[Authorize(Policy = "help")]
[Route("/help")]
public class Help : ComponentBase
{
    // Ekran porządkuje artykuły centrum pomocy w sekcjach. Linki buduje się ze slugów
    // względem HelpBase, żeby docelowy host znajdował się w jednym miejscu.
    private const string HelpBase = "https://docs.helpcenter.example/pelvotor";

    /// <summary>
    /// A Section puts articles under a heading, and an Article pairs a URL slug with its link text.
    /// </summary>
    private record Section(string Title, Article[] Articles);
    private record Article(string Slug, string Title);

    /// <summary>
    /// This table is static and shared by every instance. Its three sections become three card
    /// columns, and each article's slug is appended to HelpBase to form its link.
    /// </summary>
    private static readonly Section[] Sections =
    [
        new("Instrukcje",
        [
            new("instalacja-aktualizacja", "Instalacja, aktualizacja i przeniesienie danych"),
            new("ustawienia",              "Ustawienia: połączenie z Sellasist i statusy"),
            new("sledzenie-statusow",      "Zliczanie statusów i pomiar czasu przejść"),
            new("sledzenie-notatek",       "Śledzenie notatek do zamówień"),
            new("nazwy-pracownikow",       "Nadawanie nazw pracownikom"),
            new("normy-premie-kpi",        "Normy, premie i kalendarz KPI"),
            new("kurierzy-wysylki",        "Kafelki kurierów: ile spakować na dziś"),
            new("grupy-produktow",         "Grupy produktów: ile towaru zostało do zebrania"),
            new("tryb-bez-wms",            "Tryb bez WMS: punkty zamiast czasu"),
            new("tryb-tv",                 "Tablica wyników na monitor w hali (Tryb TV)"),
        ]),
        new("Dokumentacja",
        [
            new("przeglad-systemu",        "Zanim zaczniesz — przegląd systemu"),
            new("dzienne-statystyki",      "Dzienne statystyki zbierania i pakowania"),
            new("analityka",               "Analityka: trendy i porównania wydajności"),
            new("anomalie-i-lista-zamowien","Wykrywanie anomalii i lista zamówień"),
            new("dashboard-live",          "Podgląd na żywo (Dashboard Live)"),
            new("statystyki-produktow",    "Statystyki produktów i lista do zebrania"),
            new("heatmapa-godzinowa",      "Heatmapa godzinowa wydajności"),
            new("sesje-wozka",             "Sesje wózka — zbieranie grupowe"),
            new("jak-liczymy-metryki",     "Jak liczymy czasy, wagę i wydajność"),
        ]),
        new("Historia zmian", [new("changelog", "Co nowego w aplikacji")]),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid px-4 py-3");
        // AddMarkupContent inserts its string as raw HTML, so these literals must be well-formed
        // markup. Data values below go through AddContent, which encodes them as text.
        builder.AddMarkupContent(2, "<h3>📖 Dokumentacja systemu</h3>\r\n    ");
        builder.AddMarkupContent(3,
            "<p class=\"text-muted mb-4\">\r\n" +
            "        Pełna dokumentacja PelvoTor — opis funkcji, instrukcje krok po kroku i historia zmian —\r\n" +
            "        znajduje się w centrum pomocy WelviRo. Jest tam zawsze najnowsza wersja, ze zrzutami ekranu.\r\n" +
            "    </p>\r\n\r\n    ");

        // The helper uses sequence numbers 4 to 19, so numbering here resumes at 20.
        RenderHelpCenterCard(builder);

        builder.AddMarkupContent(20, "\r\n\r\n    ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "row g-4");
        // No keys are set, so the diff matches section cards by position, which works because
        // Sections is a fixed table.
        foreach (var section in Sections)
        {
            RenderSection(builder, section);
        }
        // This closes the row and then the outer container, so the style block that follows is a
        // sibling of the container.
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(42, "\r\n\r\n");
        // The 4px top border uses !important so it overrides the border-0 utility on the same
        // card, which Bootstrap also declares with !important.
        builder.AddMarkupContent(43,
            "<style>\r\n" +
            "    .doc-card {\r\n" +
            "        border-top: 4px solid var(--global-palette1) !important;\r\n" +
            "    }\r\n" +
            "</style>");
    }

    private static void RenderHelpCenterCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card border-0 shadow-sm mb-4");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body d-flex flex-wrap align-items-center justify-content-between gap-3");

        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<h5 class=\"mb-1\">Centrum pomocy PelvoTor</h5>\r\n                ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "text-muted small");
        builder.AddContent(12, HelpBase);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13, "\r\n            ");
        builder.OpenElement(14, "a");
        builder.AddAttribute(15, "href", HelpBase);
        // target _blank opens a new tab, and rel noopener keeps that tab from getting a reference
        // back to this window.
        builder.AddAttribute(16, "target", "_blank");
        builder.AddAttribute(17, "rel", "noopener");
        builder.AddAttribute(18, "class", "btn btn-success btn-lg");
        builder.AddMarkupContent(19, "\r\n                Otwórz dokumentację <i class=\"bi bi-box-arrow-up-right ms-1\"></i>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderSection(RenderTreeBuilder builder, Section section)
    {
        builder.OpenElement(23, "div");
        // col-lg-4 takes 4 of Bootstrap's 12 grid columns, so three sections fit in one row on
        // large screens and stack on smaller ones.
        builder.AddAttribute(24, "class", "col-lg-4");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "card border-0 shadow-sm h-100 doc-card");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "card-header bg-dark text-white");
        builder.OpenElement(29, "strong");
        builder.AddContent(30, section.Title);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(31, "\r\n                    ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "list-group list-group-flush");
        // Sequence numbers 34 to 41 repeat on every pass, which Blazor permits inside loops. An
        // empty Articles array leaves the list group empty.
        foreach (var article in section.Articles)
        {
            builder.OpenElement(34, "a");
            // For slug "changelog" the link is HelpBase followed by "/changelog". Slugs are joined
            // as they are, with no escaping.
            builder.AddAttribute(35, "href", HelpBase + "/" + article.Slug);
            builder.AddAttribute(36, "target", "_blank");
            builder.AddAttribute(37, "rel", "noopener");
            builder.AddAttribute(38, "class", "list-group-item list-group-item-action py-2 small d-flex justify-content-between align-items-center gap-2");
            builder.OpenElement(39, "span");
            builder.AddContent(40, article.Title);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n                                <i class=\"bi bi-box-arrow-up-right text-muted\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
