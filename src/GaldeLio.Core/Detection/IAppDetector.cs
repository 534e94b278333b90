using GaldeLio.Core.Models;

namespace GaldeLio.Core.Detection;

/// <summary>Detecta os softwares EvvoTro instalados em uma plataforma.</summary>
public interface IAppDetector
{
    /// <summary>
    /// Returns the apps found. The Windows implementation returns an empty list off Windows.
    /// </summary>
    IReadOnlyList<DetectedApp> Detect(Catalog catalog);
}
