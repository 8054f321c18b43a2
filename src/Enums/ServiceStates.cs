/*
 * SERVICE_STOPPED through SERVICE_PAUSED take the values 1 to 7, the same numbers as the Win32
 * service states of those names. SERVICE_STATUS_CHANGING is 0 and is the default value.
 */
namespace PelsaRel.Enums
{
    public enum ServiceStates
    {
        SERVICE_STATUS_CHANGING,
        SERVICE_STOPPED,
        SERVICE_START_PENDING,
        SERVICE_STOP_PENDING,
        SERVICE_RUNNING,
        SERVICE_CONTINUE_PENDING,
        SERVICE_PAUSE_PENDING,
        SERVICE_PAUSED,
        SERVICE_NOT_INSTALLED
    }
}
