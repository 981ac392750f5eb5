/*
 * Stand-in for the licence store. The activation-code check, its key maker and its activation
 * window lie outside this project's files, so this stand-in always answers "not activated" and
 * hands back no machine code (the window then shows MachineCodeProvider's). No key, setting or
 * date changes that answer; Clear has nothing to clear.
 */
namespace WpfApp1;

internal sealed class LicenseStore
{
    public bool IsActivated(out string machineCode)
    {
        machineCode = string.Empty;
        return false;
    }

    public void Clear()
    {
    }
}
