using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PelvoTor.Tests;

/// <summary>The web app as Program.cs builds it, on a temporary data folder (AppState reads it once per process).</summary>
public class PelvoTorApp : WebApplicationFactory<Program>
{
    public const string AdminPassword = "Test-Admin-123!";
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "pelvotor-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>AppState.ExeDir: the installation folder that the Guard's updater writes to.</summary>
    public static readonly string InstallDir = Directory.CreateTempSubdirectory("pelvotor-install-").FullName;

    [ModuleInitializer]
    internal static void UseTemporaryDataDir()
    {
        Environment.SetEnvironmentVariable("PELVOTOR_DATA_DIR", DataDir);
        Environment.SetEnvironmentVariable(Program.InitialAdminPasswordKey, AdminPassword);
        // AppState reads its ExeDir once; point it at a temporary installation, then give the runtime its own base directory back.
        var baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", InstallDir + Path.DirectorySeparatorChar);
        _ = PelvoTor.Guard.AppState.ExeDir;
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
    }

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Posts the login form as a browser does; returns the response.</summary>
    public static async Task<HttpResponseMessage> LogInAsync(HttpClient client, string user, string password, string returnUrl = "/")
    {
        var form = await client.GetStringAsync("/Account/Login?ReturnUrl=" + Uri.EscapeDataString(returnUrl));
        var token = Regex.Match(form, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync("/Account/Login?ReturnUrl=" + Uri.EscapeDataString(returnUrl), new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["_handler"] = "login",
                ["__RequestVerificationToken"] = token,
                ["Input.UserName"] = user,
                ["Input.Password"] = password,
            }));
    }
}

public sealed class DemoPelvoTorApp : PelvoTorApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DemoMode:Enabled", "true");
}
