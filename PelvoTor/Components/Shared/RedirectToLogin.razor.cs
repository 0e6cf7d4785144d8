/*
 * On initialization, sends the browser to the login page with a full load, passing the current
 * address as returnUrl.
 */
using Microsoft.AspNetCore.Components;

namespace PelvoTor.Components.Shared;

public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Escaping keeps the address's own ? and & inside the single returnUrl value.
        var returnUrl = Uri.EscapeDataString(Navigation.Uri);
        Navigation.NavigateTo($"/Account/Login?returnUrl={returnUrl}", forceLoad: true);
    }
}
