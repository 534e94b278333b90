using System.Text.Json;
using GaldeLio.Core.Models;

namespace GaldeLio.Core.Services;

/// <summary>Lê e grava as preferências do usuário (config.json na pasta de dados).</summary>
public sealed class SettingsStore
{
    public Settings Current { get; private set; } = new();

    /// <summary>Arquivo ausente ou ilegível: valem os padrões (fica registrado no log).</summary>
    public Settings Load()
    {
        try
        {
            Current = File.Exists(AppPaths.SettingsFile)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(AppPaths.SettingsFile), Json.Options) ?? new Settings()
                : new Settings();
        }
        catch (Exception ex)
        {
            Log.Warn("Configurações ilegíveis; usando os padrões", ex);
            Current = new Settings();
        }
        return Current;
    }

    public void Save()
    {
        try
        {
            // Grava em arquivo temporário e troca: uma queda no meio não corrompe as preferências.
            var tmp = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Json.Options));
            File.Move(tmp, AppPaths.SettingsFile, true);
        }
        catch (Exception ex) { Log.Warn("Não foi possível salvar as configurações", ex); }
    }

    /// <summary>Conta mais uma abertura do software e marca agora como último uso.</summary>
    public void RegisterLaunch(string id)
    {
        if (!Current.Usage.TryGetValue(id, out var use)) Current.Usage[id] = use = new UsageInfo();
        use.Count++;
        use.LastUsed = DateTime.Now;
        Save();
    }
}
