namespace GaldeLio.Core.Platform;

// Um pedido de instalação: de onde pegar o script oficial do portal e como rodar.
public sealed record InstallRequest(string Id, string Name, string ScriptUrl,
                                    bool Elevate, bool IsUpdate, bool IsSelf = false);
