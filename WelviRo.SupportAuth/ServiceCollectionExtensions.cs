/*
 * Registers the support-token login: options bound from the SupportAuth section, the clock, the
 * verifier and replay protection, and optionally a sign-in handler. The Identity variant plugs in
 * IdentitySupportSignInHandler for a given user type.
 */
using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace WelviRo.SupportAuth;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSupportAuth(this IServiceCollection services)
        => services.AddSupportAuth(_ => { });

    public static IServiceCollection AddSupportAuth(this IServiceCollection services, Action<SupportAuthOptions> configure)
    {
        // The configure delegate runs after binding, so values set in code override the
        // configuration section.
        services.AddOptions<SupportAuthOptions>().BindConfiguration(SupportAuthOptions.SectionName).Configure(configure);
        // TryAdd keeps a registration made earlier, so a host can supply its own clock, verifier
        // or replay store first.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<SupportTokenVerifier>();
        services.TryAddSingleton<IReplayProtection, InMemoryReplayProtection>();
        return services;
    }

    public static IServiceCollection AddSupportAuth<THandler>(this IServiceCollection services, Action<SupportAuthOptions>? configure = null)
        where THandler : class, ISupportSignInHandler
    {
        services.AddSupportAuth(configure ?? (_ => { }));
        // Scoped because the Identity handler depends on the scoped UserManager and SignInManager.
        services.AddScoped<ISupportSignInHandler, THandler>();
        return services;
    }

    public static IServiceCollection AddSupportAuthIdentity<TUser>(this IServiceCollection services, Action<SupportAuthOptions>? configure = null)
        where TUser : IdentityUser, new()
        => services.AddSupportAuth<IdentitySupportSignInHandler<TUser>>(configure);
}
