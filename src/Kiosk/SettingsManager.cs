/*
 * Holds the kiosk's settings as its creator gives them; nothing here loads or saves them.
 */
namespace SettingsConfig;

public class SettingsManager
{
    public SettingsManager(Settings settings)
    {
        Settings = settings;
    }

    public Settings Settings { get; }
}

public class Settings
{
    public DeviceSettings DeviceSettings { get; set; } = new();
}

public class DeviceSettings
{
    public bool UsePosTerminal { get; set; }

    public bool EnablePosLogs { get; set; }

    public int WaitOperationTimeoutSeconds { get; set; }

    public int PosCommandDelayMilliseconds { get; set; }

    public bool? EnablePosPingWhenOpeningAConnection { get; set; }
}
