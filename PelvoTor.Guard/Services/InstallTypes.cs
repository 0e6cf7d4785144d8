namespace PelvoTor.Guard.Services;

/// <summary>Jak jest zainstalowana aplikacja (wykrywane przez <see cref="GuardWorker"/>).</summary>
public enum InstallType
{
    /// <summary>
    /// Neither a Windows service nor a Guard-launched process was detected.
    /// </summary>
    None,
    /// <summary>Usługa Windows (działa całą dobę).</summary>
    WindowsService,
    /// <summary>Proces potomny uruchamiany i pilnowany przez Guarda.</summary>
    GuardLaunched,
}

/// <summary>Tryb wybrany w oknie instalacji.</summary>
public enum InstallMode
{
    LocalSystemService,
    UserService,
    GuardLauncher,
}

/// <summary>Konto, na którym działa usługa.</summary>
public enum ServiceLogon
{
    LocalSystem,
    User,
}
