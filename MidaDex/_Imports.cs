/*
 * Declares project-wide global usings so every file sees the data, services, sinks, component, EF
 * Core, SQLite, hosting, logging and options namespaces without its own using lines.
 */
global using MidaDex.Data;
global using MidaDex;
global using MidaDex.Components.Pages;
global using MidaDex.Services;
global using MidaDex.Sinks;
global using Microsoft.AspNetCore.Authorization;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Authorization;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.EntityFrameworkCore;
global using Microsoft.Extensions.Hosting;
global using Microsoft.Extensions.Logging;
global using System.Collections.Concurrent;
global using System.Linq.Expressions;
global using System.Text.Json;
global using Microsoft.Data.Sqlite;
global using Microsoft.Extensions.DependencyInjection;
global using Microsoft.Extensions.Configuration;
global using Microsoft.Extensions.Options;
global using Microsoft.Extensions.Validation;
namespace MidaDex;
/// <summary>
/// A public class whose only member is an empty protected Execute method.
/// </summary>
public class _Imports
{
    protected void Execute()
    {
    }
}
