/*
 * An empty settings type with no members or behaviour here.
 */
namespace StrawWeightPlugin
{
    public class StrawWeightDeviceSettings
    {
    }
}
