/*
 * Routes /admin/logi to a page that only hosts the LogBrowser component. When
 * MidaDexOptions.InteractiveServer is set, the component renders in interactive server mode;
 * otherwise it renders with no render mode of its own.
 */
using MidaDex.Components;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Components.Web;

namespace MidaDex.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/admin/logi")]
public class LogBrowserPage : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Options are read on every render, so the branch below follows the value held at that moment.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] IOptions<MidaDexOptions> MidaDexOptions { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (MidaDexOptions.Value.InteractiveServer)
        {
#pragma warning disable 1591
            // The two branches use different sequence numbers (0 and 1), so the diffing treats
            // them as different frames rather than one component whose render mode changed.
            __builder.OpenComponent<LogBrowser>(0);
            __builder.AddComponentRenderMode(Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer);

            __builder.CloseComponent();
#pragma warning restore 1591
        }
        else
        {
#pragma warning disable 1591
            __builder.OpenComponent<LogBrowser>(1);
            __builder.CloseComponent();
#pragma warning restore 1591
        }
    }
}
