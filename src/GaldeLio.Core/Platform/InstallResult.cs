namespace GaldeLio.Core.Platform;

// Resultado de uma instalação/atualização rodada pela console integrada
public sealed record InstallResult(bool Ok, int? ExitCode, string? Message, string? LogPath, bool ScriptMissing = false,
                                   bool Canceled = false);
