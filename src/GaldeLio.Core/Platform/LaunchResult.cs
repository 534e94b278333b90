namespace GaldeLio.Core.Platform;

/// <summary>Resultado de abrir um programa, pasta ou endereço. A mensagem vai para o aviso da janela.</summary>
public sealed record LaunchResult(bool Ok, string Message)
{
    public static LaunchResult Success(string message = "") => new(true, message);
    public static LaunchResult Fail(string message) => new(false, message);
}
