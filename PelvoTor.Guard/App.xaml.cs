using System.Windows;

namespace PelvoTor.Guard;

/// <summary>Aplikacja WPF Guarda: zasoby wspólne okien (pędzle statusu). Punkt wejścia to <see cref="Program.Main"/>.</summary>
public partial class App : Application
{
}
