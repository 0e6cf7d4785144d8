/*
 * Wraps every page using this layout in one div with class tv-app-shell plus a valueless
 * attribute, adding nothing else around Body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PelvoTor.Components.Layout
{
    /// <summary>
    /// TV (Dashboard) Layout - minimalny bez sidebar i header
    /// </summary>
    public class TvLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tv-app-shell");
            builder.AddAttribute(2, "b-d0d736gt1p");
            builder.AddContent(3, Body);
            builder.CloseElement();
        }
    }
}
