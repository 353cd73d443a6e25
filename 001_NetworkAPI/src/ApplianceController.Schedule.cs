using Matrox.Extensions;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace NetworkAPI
{
    /// <summary>
    /// Provides extension methods for the Appliance API.
    /// </summary>
    public static class ApplianceExtension
    {
        public static Appliance.CommandStatus AppendScheduleItem(this Appliance appliance, ApplianceControllerInstance.BaseScheduleItem scheduleItem)
        {
            // The two parts are sent as one string. For example, an interval of 30 gives
            // "Interval,0:0:30 " followed by the command.
            return appliance.AppendScheduleItem(scheduleItem.Schedule + " " + scheduleItem.Command);

        }
    }

    public partial class ApplianceControllerInstance
    {
    }
}
