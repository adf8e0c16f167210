using Newtonsoft.Json;
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public sealed class ConfigurationService
{
    private readonly string _configPath;

    public ConfigurationService(string configPath)
    {
        _configPath = configPath;
    }

    public ConfigurationLoadResult Load()
    {
        if (!File.Exists(_configPath))
        {
            return new ConfigurationLoadResult { Config = CreateDefault(), IsMissing = true };
        }

        try
        {
            var config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(_configPath))
                ?? throw new InvalidDataException("config.json 内容为空。");
            return new ConfigurationLoadResult { Config = config };
        }
        catch (Exception ex)
        {
            return new ConfigurationLoadResult { Config = CreateDefault(), IsCorrupted = true, ErrorMessage = ex.Message };
        }
    }

    public void Save(AppConfig config)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_configPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_configPath, JsonConvert.SerializeObject(config, Formatting.Indented));
    }

    public AppConfig CreateDefault()
    {
        return new AppConfig();
    }
}
