namespace SharedLib.Helpers;

/// <summary>The role a BrateTia process runs in; logs and singletons are kept apart per role.</summary>
public enum ProcessRole
{
    Engine,
    Agent,
    DeviceHub,
    Ui,
}
