/*
 * Shows a bar for the signed-in user and renders nothing for anonymous visitors. The bar holds an
 * avatar letter, the user name, at most one role badge and, outside demo mode, a logout form. The
 * injected DemoSettings controls two things: in demo mode the role badge is replaced by a DEMO
 * label and no logout form is rendered. Role badges come from IsInRole checks on the current
 * user's claims principal.
 */
#pragma warning disable 1591

namespace PelvoTor.Components.Layout
{
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Routing;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.AspNetCore.Components.Web.Virtualization;
    using global::Microsoft.JSInterop;
    using PelvoTor;
    using PelvoTor.Components;
    using PelvoTor.Components.Layout;

    public class LoginDisplay : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Every Open call pairs with a later Close in strict nesting order. Dropping or moving one
        /// misaligns the render tree, and nested elements end up in the wrong parent.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Only the Authorized fragment is supplied, so users who are not authenticated get an
            // empty render and no placeholder.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(0);
            __builder.AddAttribute(1, "Authorized", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) =>
            {
                __builder2.OpenElement(2, "div");
                __builder2.AddAttribute(3, "class", "user-info-bar");
                __builder2.AddAttribute(4, "b-3l2g3h6ksv");
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "user-avatar");
                __builder2.AddAttribute(7, "b-3l2g3h6ksv");
// A null name falls back to "?". Otherwise the first character is upper-cased with invariant
// rules, so the letter does not depend on the server culture; for example, "operator" gives "O".
__builder2.AddContent(8, (context.User.Identity?.Name ?? "?")[0].ToString().ToUpperInvariant());
                __builder2.CloseElement();
                __builder2.AddMarkupContent(9, "\r\n            ");
                __builder2.OpenElement(10, "div");
                __builder2.AddAttribute(11, "class", "user-details");
                __builder2.AddAttribute(12, "b-3l2g3h6ksv");
                __builder2.OpenElement(13, "span");
                __builder2.AddAttribute(14, "class", "user-name");
                __builder2.AddAttribute(15, "b-3l2g3h6ksv");
// The name is written as plain text content. A null name leaves the span empty, while the avatar
// above shows "?".
__builder2.AddContent(16, context.User.Identity?.Name);
                __builder2.CloseElement();
                // The order of this chain decides the single badge. Demo mode is checked first, so
                // DEMO shows whatever roles the user has. SuperAdmin is checked before Admin, so a
                // user in both roles sees only SuperAdmin, and a user in neither role gets no
                // badge.
                if (DemoSettings.Enabled)
                {
// The DEMO badge reuses the role-admin class for its styling.
__builder2.AddMarkupContent(17, "<span class=\"user-role role-admin\" b-3l2g3h6ksv>DEMO</span>");
}
else if (context.User.IsInRole("SuperAdmin"))
                {
__builder2.AddMarkupContent(18, "<span class=\"user-role role-superadmin\" b-3l2g3h6ksv>SuperAdmin</span>");
}
else if (context.User.IsInRole("Admin"))
                {
__builder2.AddMarkupContent(19, "<span class=\"user-role role-admin\" b-3l2g3h6ksv>Admin</span>");
}
                __builder2.CloseElement();
                // The logout control exists only when demo mode is off.
                if (!DemoSettings.Enabled)
                {
                // This is a plain HTML form, so submitting it does a full-page POST to the server
                // endpoint rather than running a component event handler.
                __builder2.OpenElement(20, "form");
                __builder2.AddAttribute(21, "method", "post");
                __builder2.AddAttribute(22, "action", "/Account/Logout");
                __builder2.AddAttribute(23, "class", "d-inline");
                __builder2.AddAttribute(24, "b-3l2g3h6ksv");
                // AntiforgeryToken adds the hidden antiforgery field to the form, so the POST
                // carries the token that ASP.NET Core antiforgery validation looks for.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.AntiforgeryToken>(25);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(26, "\r\n                    ");
__builder2.AddMarkupContent(27, "<button type=\"submit\" class=\"btn-logout\" title=\"Wyloguj\" b-3l2g3h6ksv><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"14\" height=\"14\" fill=\"currentColor\" viewBox=\"0 0 16 16\" b-3l2g3h6ksv><path fill-rule=\"evenodd\" d=\"M10 12.5a.5.5 0 0 1-.5.5h-8a.5.5 0 0 1-.5-.5v-9a.5.5 0 0 1 .5-.5h8a.5.5 0 0 1 .5.5v2a.5.5 0 0 0 1 0v-2A1.5 1.5 0 0 0 9.5 2h-8A1.5 1.5 0 0 0 0 3.5v9A1.5 1.5 0 0 0 1.5 14h8a1.5 1.5 0 0 0 1.5-1.5v-2a.5.5 0 0 0-1 0v2z\" b-3l2g3h6ksv></path>\r\n                            <path fill-rule=\"evenodd\" d=\"M15.854 8.354a.5.5 0 0 0 0-.708l-3-3a.5.5 0 0 0-.708.708L14.293 7.5H5.5a.5.5 0 0 0 0 1h8.793l-2.147 2.146a.5.5 0 0 0 .708.708l3-3z\" b-3l2g3h6ksv></path></svg>\r\n                        Wyloguj\r\n                    </button>");
                __builder2.CloseElement();
                }
                // Closes the outer user-info-bar div that was opened first in this fragment.
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
/// <summary>
/// Filled by dependency injection before the first render; default! only silences the nullable
/// warning for the property initializer.
/// </summary>
[global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PelvoTor.Configuration.DemoSettings DemoSettings { get; set; } = default!;
    }
}
#pragma warning restore 1591
