/*
 * Builds the side navigation menu directly through a RenderTreeBuilder, driven by a static table
 * of sections, groups and links. BuildRenderTree writes the fixed brand bar and toggler markup,
 * then walks each section, emitting its header and passing each group to RenderGroup. RenderGroup
 * wraps a group's links in an AuthorizeView bound to that group's policy, so they appear only for
 * users the policy admits. RenderLinks and RenderLinkContent then emit the NavLink elements. The
 * table is static and shared by every instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace PelvoTor.Components.Layout;

public class NavMenu : ComponentBase
{
    /// <summary>
    /// Added as an empty attribute on every emitted element so that stylesheet rules keyed on this
    /// attribute match the menu's markup.
    /// </summary>
    private const string CssScope = "b-7timgyuhwm";

    private sealed record MenuLink(string Href, string? Icon, string Text, bool MatchAll = false);

    /// <summary>
    /// Policy names the authorization policy that AuthorizeView checks. All Links in a group show
    /// or hide together, as the two links under AdminOnly do.
    /// </summary>
    private sealed record MenuGroup(string Policy, MenuLink[] Links);

    private sealed record MenuSection(string Header, MenuGroup[] Groups);

    /// <summary>
    /// Rendered in this order. A group whose policy is not met leaves no markup, but its section
    /// header is still written even if every group in the section is hidden.
    /// </summary>
    private static readonly MenuSection[] Sections =
    {
        new("Statystyki", new[]
        {
            new MenuGroup("home", new[] { new MenuLink("", "bi-house-door-fill", "Statystyki", MatchAll: true) }),
            new MenuGroup("live-dashboard", new[] { new MenuLink("live-dashboard", "bi-speedometer", "Dashboard Live") }),
            new MenuGroup("tv", new[] { new MenuLink("tv", "bi-display", "Tryb TV") }),
        }),
        new("Analiza", new[]
        {
            new MenuGroup("analytics", new[] { new MenuLink("analytics", "bi-graph-up", "Analityka") }),
            new MenuGroup("anomalies", new[] { new MenuLink("anomalies", "bi-card-list", "Szczegóły") }),
            new MenuGroup("hourly-heatmap", new[] { new MenuLink("hourly-heatmap", "bi-grid", "Heatmapa") }),
            new MenuGroup("kpi", new[] { new MenuLink("kpi", "bi-calendar-check", "Kalendarz KPI") }),
        }),
        new("Operacje", new[]
        {
            new MenuGroup("status-tracking", new[] { new MenuLink("status-tracking", "bi-arrow-left-right", "Statusy") }),
            new MenuGroup("notes", new[] { new MenuLink("notes", "bi-chat-left-text", "Notatki") }),
            new MenuGroup("product-stats", new[] { new MenuLink("product-stats", "bi-box-seam", "Produkty") }),
            new MenuGroup("product-catalog", new[] { new MenuLink("product-catalog", "bi-box-seam", "Katalog (pkt)") }),
            new MenuGroup("kurierzy", new[] { new MenuLink("kurierzy", "bi-truck", "Kurierzy") }),
        }),
        new("Administracja", new[]
        {
            new MenuGroup("user-mapping", new[] { new MenuLink("user-mapping", "bi-list-nested", "Użytkownicy") }),
            new MenuGroup("settings", new[] { new MenuLink("settings", "bi-gear", "Ustawienia") }),
            new MenuGroup("help", new[] { new MenuLink("help", "bi-question-circle", "Dokumentacja") }),
            new MenuGroup("AdminOnly", new[]
            {
                new MenuLink("admin/logi", null, "Logi"),
                new MenuLink("user-management", "bi-people", "Zarządzanie"),
            }),
        }),
    };

    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            $"<div class=\"top-row navbar\" {CssScope}><div class=\"container-fluid\" {CssScope}>" +
            $"<a class=\"navbar-brand\" href {CssScope}><img class=\"brand-logo\" src=\"img/logo.svg\" alt=\"PelvoTor\" {CssScope}>\n" +
            $"<span class=\"brand-text\" {CssScope}>Statystyki</span></a></div></div>\n" +
            $"<input type=\"checkbox\" title=\"Navigation menu\" class=\"navbar-toggler\" {CssScope}>\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "nav-scrollable");
        // Clicking anywhere in the scrollable area clicks the first element with the
        // navbar-toggler class, which flips the checkbox written above.
        builder.AddAttribute(3, "onclick", "document.querySelector('.navbar-toggler').click()");
        builder.AddAttribute(4, CssScope);
        builder.OpenElement(5, "nav");
        builder.AddAttribute(6, "class", "nav flex-column");
        builder.AddAttribute(7, CssScope);

        foreach (var section in Sections)
        {
            // Each region gives one loop iteration its own sequence-number space, so reusing 0 and
            // 1 inside it keeps diffing correct across iterations.
            builder.OpenRegion(8);
            builder.AddMarkupContent(0, $"<div class=\"nav-section-header\" {CssScope}>{section.Header}</div>\n");
            foreach (var group in section.Groups)
            {
                builder.OpenRegion(1);
                RenderGroup(builder, group);
                builder.CloseRegion();
            }
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderGroup(RenderTreeBuilder builder, MenuGroup group)
    {
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddComponentParameter(1, "Policy", group.Policy);
        // AuthorizeView passes the AuthenticationState to this fragment, which ignores it. Every
        // user the policy admits gets the same links.
        builder.AddAttribute(2, "ChildContent",
            (RenderFragment<AuthenticationState>)(_ => itemBuilder => RenderLinks(itemBuilder, group.Links)));
        builder.CloseComponent();
    }

    private static void RenderLinks(RenderTreeBuilder builder, MenuLink[] links)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-item px-3");
        builder.AddAttribute(2, CssScope);
        // All links in a group share one nav-item div. A newline is inserted between consecutive
        // links but not before the first.
        for (var i = 0; i < links.Length; i++)
        {
            var link = links[i];
            if (i > 0)
            {
                builder.AddMarkupContent(3, "\n");
            }
            builder.OpenComponent<NavLink>(4);
            builder.AddComponentParameter(5, "class", "nav-link");
            builder.AddComponentParameter(6, "href", link.Href);
            // Only the home link, whose href is empty, sets MatchAll. Without it, the default
            // prefix match would mark this link active on every page.
            if (link.MatchAll)
            {
                builder.AddComponentParameter(7, "Match", NavLinkMatch.All);
            }
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(contentBuilder => RenderLinkContent(contentBuilder, link)));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private static void RenderLinkContent(RenderTreeBuilder builder, MenuLink link)
    {
        if (link.Icon != null)
        {
            // The icon class gets a "-nav-menu" suffix, so bi-gear becomes bi-gear-nav-menu. A
            // link with a null Icon renders only its text.
            builder.AddMarkupContent(0, $"<span class=\"bi {link.Icon}-nav-menu\" aria-hidden=\"true\" {CssScope}></span>\n");
        }
        builder.AddMarkupContent(1, $"<span class=\"nav-text\" {CssScope}>{link.Text}</span>");
    }
}
