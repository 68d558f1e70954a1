// Stand-in for System.Management.Automation (the PowerShell 5 reference assemblies, not served here): only the SwitchParameter type WVDAdmin names.
namespace System.Management.Automation
{
    public struct SwitchParameter
    {
    }
}
