/*
 * Routes every navigation to a page found in the app assembly or in the assembly that holds
 * MidaDex's LogBrowser. Any page from that second assembly is gated by the AdminOnly policy and
 * wrapped in MainLayout here. Users who fail that check go to login. All other pages go through
 * AuthorizeRouteView, which applies each page's own authorization metadata. When that check fails,
 * it sends signed-in users to the access-denied redirect and anonymous users to login. Only the
 * second path adds FocusOnNavigate.
 */
#pragma warning disable 1591

namespace PelvoTor.Components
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

    public class Routes : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
            __builder.AddComponentParameter(1, "AppAssembly", typeof(global::PelvoTor.Program).Assembly);
            // Without this extra assembly the router would not discover the MidaDex pages at all,
            // and their URLs would fall outside Found.
            __builder.AddComponentParameter(2, "AdditionalAssemblies", (object)new System.Reflection.Assembly[] { typeof(global::MidaDex.Components.Pages.LogBrowser).Assembly });
            __builder.AddAttribute(3, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => (__builder2) =>
            {
                // The test compares assemblies, so every routable page from the MidaDex assembly
                // takes this branch, not only LogBrowser.
                if (routeData.PageType.Assembly == typeof(global::MidaDex.Components.Pages.LogBrowser).Assembly)
                {
                    __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(4);
                    // AuthorizeView evaluates the policy registered under this name, so the string
                    // must match a registered policy.
                    __builder2.AddComponentParameter(5, "Policy", "AdminOnly");
                    __builder2.AddAttribute(6, "Authorized", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder3) =>
                    {
                        // This mirrors what a RouteView would do: lay out the page in MainLayout
                        // and pass route values in. The page's own authorization attributes are
                        // not evaluated here; only the AdminOnly check above gates it.
                        __builder3.OpenComponent<global::Microsoft.AspNetCore.Components.LayoutView>(7);
                        __builder3.AddComponentParameter(8, "Layout", typeof(global::PelvoTor.Components.Layout.MainLayout));
                        __builder3.AddAttribute(9, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.OpenComponent(10, routeData.PageType);
                            // Each route value becomes a component parameter of the same name; for
                            // example, a template segment {id} matched as 5 sets parameter "id" to
                            // that value.
                            foreach (var kvp in routeData.RouteValues)
                            {
                                __builder4.AddComponentParameter(11, kvp.Key, kvp.Value);
                            }
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.AddAttribute(11, "NotAuthorized", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder3) =>
                    {
                        // This fragment also runs for signed-in users who fail AdminOnly, so they
                        // are sent to login rather than to the access-denied redirect used below.
                        __builder3.OpenComponent<global::PelvoTor.Components.Shared.RedirectToLogin>(12);
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                    // Returning here skips AuthorizeRouteView and FocusOnNavigate, so MidaDex
                    // pages get no automatic focus on their heading.
                    return;
                }
                // AuthorizeRouteView checks the page's authorization attributes before rendering
                // it. It applies MainLayout when the page declares no layout of its own.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(13);
                __builder2.AddComponentParameter(14, "RouteData", routeData);
                __builder2.AddComponentParameter(15, "DefaultLayout", typeof(global::PelvoTor.Components.Layout.MainLayout));
                __builder2.AddAttribute(16, "NotAuthorized", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder3) =>
                {
                    // This AuthorizeView has no policy or roles, so Authorized means only
                    // "authenticated". A failure from a signed-in user is therefore a permission
                    // problem, while an anonymous user simply needs to log in.
                    __builder3.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(17);
                    __builder3.AddAttribute(18, "Authorized", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((_) => (__builder4) =>
                    {
                        __builder4.OpenComponent<global::PelvoTor.Components.Shared.RedirectToAccessDenied>(19);
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.AddAttribute(20, "NotAuthorized", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((_) => (__builder4) =>
                    {
                        __builder4.OpenComponent<global::PelvoTor.Components.Shared.RedirectToLogin>(21);
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(22, "\r\n        ");
                // After each navigation, focus moves to the first element matching the "h1"
                // selector, which helps keyboard and screen-reader users.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(23);
                __builder2.AddComponentParameter(24, "RouteData", routeData);
                __builder2.AddComponentParameter(25, "Selector", "h1");
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
