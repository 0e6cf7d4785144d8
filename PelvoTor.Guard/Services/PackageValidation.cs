using System;
using System.IO;
using System.Reflection;

namespace PelvoTor.Guard.Services;

/// <summary>Weryfikacja rozpakowanej paczki zanim ktokolwiek skopiuje z niej pliki.
/// Wszyscy wołający dzielą jedną, ujednoliconą semantykę odrzucania.</summary>
public static class PackageValidation
{
    /// <summary>Sanity-check katalogu po rozpakowaniu: czy jest tam skompilowany build PelvoTor.
    /// Samo istnienie nie miarodajne — sprawdzamy nazwę i wersję assembly.
    /// Rzuca gdy brakuje pliku lub assembly nie nazywa się PelvoTor.</summary>
    public static void ValidateApplicationDirectory(string directory)
    {
        string[] required = ["PelvoTor.exe", "PelvoTor.dll", "PelvoTor.deps.json", "PelvoTor.runtimeconfig.json"];
        foreach (var name in required)
        {
            if (!File.Exists(Path.Combine(directory, name)))
                throw new InvalidDataException($"Paczka aktualizacji nie zawiera pliku {name}.");
        }

        // Reads metadata without loading the assembly; a non-.NET file throws
        // BadImageFormatException to the caller.
        var asmName = AssemblyName.GetAssemblyName(Path.Combine(directory, "PelvoTor.dll"));
        // Ordinal: the name must be exactly PelvoTor; an assembly without a version is also
        // rejected.
        if (!string.Equals(asmName.Name, "PelvoTor", StringComparison.Ordinal) || asmName.Version is null)
            throw new InvalidDataException("Paczka aktualizacji nie jest aplikacją PelvoTor.");
    }
}
