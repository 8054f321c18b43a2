/*
 * Three enums used for logging: severity levels, log categories and service lifecycle events with
 * their error outcomes. None is 0 in LogLevels, so an unset level reads as None.
 */
namespace PelsaRel.Functions
{
    public enum LogLevels
    {
        None,
        Error,
        Debug,
        Information,
        Warning
    }

    public enum LogTypes
    {
        VersionError,
        Outdated,
        Error,
        Information
    }

    public enum LogTypesService
    {
        Create,
        Start,
        StartError,
        Stop,
        ServiceStopped,
        Install,
        InstallError,
        Uninstall,
        UninstallError,
        Connect,
        NotFound,
        StopError,
        Config
    }
}
