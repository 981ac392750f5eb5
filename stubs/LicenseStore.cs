/*
 * Stand-in for the licence store. The activation-code check, its key maker and its activation
 * window lie outside this project's files, so this stand-in always answers "not activated" with
 * this machine's code. No key, setting or date changes that answer; Clear has nothing to clear.
 */
namespace WpfApp1;

internal sealed class LicenseStore
{
    public bool IsActivated(out string machineCode)
    {
        machineCode = MachineCodeProvider.GetMachineCode();
        return false;
    }

    public void Clear()
    {
    }
}
