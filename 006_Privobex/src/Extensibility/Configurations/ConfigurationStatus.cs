namespace Privobex.Extensibility.Configurations;

public enum ConfigurationStatus
{
    Current,
    Drift,
    Drifted
}
