/*
 * On initialization, sends the browser to the access-denied page with a full page load instead of
 * client-side routing.
 */
using Microsoft.AspNetCore.Components;

namespace PelvoTor.Components.Shared;

public class RedirectToAccessDenied : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    protected override void OnInitialized()
    {
        Navigation.NavigateTo("/Account/AccessDenied", forceLoad: true);
    }
}
