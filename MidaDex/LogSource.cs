/*
 * Maps full CLR type names to friendly source names taken from LogSourceAttribute or from
 * Register. The map is filled by scanning the non-dynamic, non-framework assemblies once, then
 * each assembly loaded afterwards. It is read by Resolve and by the reverse lookup
 * GetTypeNamesByFriendly.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace MidaDex;

/// <summary>
/// Inherited = false, and scanning also reads the attribute with inherit: false, so a subclass of a
/// tagged class gets no entry of its own.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class, Inherited = false)]
public sealed class LogSourceAttribute : Attribute
{
    public string Name { get; }
    public LogSourceAttribute(string name) => Name = name;
}

public static class LogSourceRegistry
{
    private static int _scanned;

    /// <summary>
    /// Keys are compared ordinally, and a later scan or Register for the same type overwrites the
    /// earlier name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string>
        _map = new(StringComparer.Ordinal);

    public static string? Resolve(string? fullTypeName)
    {
        if (string.IsNullOrEmpty(fullTypeName)) return null;
        return _map.TryGetValue(fullTypeName, out var n) ? n : null;
    }

    public static void Register(Type type, string friendlyName)
    {
        var name = type?.FullName;
        if (name != null) _map[name] = friendlyName;
    }

    /// <summary>
    /// Does a linear scan over the map. Several types may share one friendly name, so several keys
    /// can come back; empty input returns none.
    /// </summary>
    public static IReadOnlyCollection<string> GetTypeNamesByFriendly(
        string friendlyName)
    {
        if (string.IsNullOrEmpty(friendlyName)) return Array.Empty<string>();
        var list = new List<string>();
        foreach (var kv in _map)
            if (string.Equals(kv.Value, friendlyName, StringComparison.Ordinal))
                list.Add(kv.Key);
        return list;
    }

    public static void ScanAssemblies(params System.Reflection.Assembly[] assemblies)
    {
        foreach (var asm in assemblies.Where(a => a != null).Distinct())
            ScanAssembly(asm);
    }

    internal static void ScanLoadedOnce()
    {
        // Only the first caller sees 0 and proceeds, so the scan and the AssemblyLoad handler are
        // set up at most once.
        if (Interlocked.Exchange(ref _scanned, 1) == 1) return;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .Where(a => !IsSystemAssembly(a))
            .ToArray())
            ScanAssembly(asm);
        AppDomain.CurrentDomain.AssemblyLoad += (_, args) =>
        {
            try
            {
                var asm = args.LoadedAssembly;
                if (asm.IsDynamic) return;
                if (IsSystemAssembly(asm)) return;
                ScanAssembly(asm);
            }
            catch
            {
            }
        };
    }

    private static bool IsSystemAssembly(System.Reflection.Assembly asm)
    {
        // Uses prefix tests, so System.Text.Json is skipped while Serilog and the host app are
        // scanned. MidaDex itself is skipped by exact name.
        var n = asm.GetName().Name ?? "";
        return n.StartsWith("System.", StringComparison.Ordinal)
            || n.StartsWith("Microsoft.", StringComparison.Ordinal)
            || n.StartsWith("netstandard", StringComparison.Ordinal)
            || n.StartsWith("mscorlib", StringComparison.Ordinal)
            || n == "System"
            || n == "MidaDex";
    }

    private static void ScanAssembly(System.Reflection.Assembly asm)
    {
        Type[] types;
        try
        {
            types = asm.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException rtle)
        {
            // A partial load still carries the types that did load, with nulls for the failures,
            // and those are kept. Any other error skips the assembly.
            types = rtle.Types.Where(t => t != null).ToArray()!;
        }
        catch
        {
            return;
        }

        foreach (var t in types)
        {
            if (t == null) continue;
            var attr = t.GetCustomAttribute<LogSourceAttribute>(inherit: false);
            if (attr != null && t.FullName != null) _map[t.FullName] = attr.Name;
        }
    }
}
