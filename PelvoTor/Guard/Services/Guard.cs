using System.IO;

namespace PelvoTor.Guard.Services;

/// <summary>
/// Walidacja katalogu paczki aktualizacji — czysto plikowa, bez uruchamiania procesów.
/// </summary>
public static class PackageValidation
{
    /// <summary>
    /// Sprawdza, czy katalog zawiera wymagane pliki aplikacji oraz czy <c>PelvoTor.dll</c> jest
    /// assembly aplikacji z wersją. W przeciwnym razie rzuca <see cref="InvalidDataException"/>.
    /// </summary>
    public static void ValidateApplicationDirectory(string directory)
    {
        // Existence is checked first, so a missing PelvoTor.dll reports InvalidDataException; only
        // the first missing file is named.
        foreach (var required in new[] { "PelvoTor.exe", "PelvoTor.dll", "PelvoTor.deps.json", "PelvoTor.runtimeconfig.json" })
        {
            if (!File.Exists(Path.Combine(directory, required)))
                throw new InvalidDataException($"Paczka aktualizacji nie zawiera pliku {required}.");
        }

        // Reads metadata without loading the assembly; a non-managed DLL throws
        // BadImageFormatException instead of InvalidDataException.
        var assemblyName = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(directory, "PelvoTor.dll"));
        // The name match is ordinal and case-sensitive.
        if (assemblyName.Name != PelvoTor.Guard.AppState.UpdateAppName || assemblyName.Version is null)
            throw new InvalidDataException("Paczka aktualizacji nie jest aplikacją PelvoTor.");
    }
}
