using Matrox.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// Sends each item to one window of the layout, in the same form as to the appliance.
        /// </summary>
        public static Appliance.CommandStatus AppendScheduleItem(this Appliance.Layout layout, int windowIndex, List<ApplianceControllerInstance.BaseScheduleItem> scheduleItems)
        {
            var status = Appliance.CommandStatus.OK;
            foreach (var scheduleItem in scheduleItems)
            {
                var itemStatus = layout.AppendScheduleItem(windowIndex, scheduleItem.Schedule + " " + scheduleItem.Command);
                if (itemStatus != Appliance.CommandStatus.OK)
                    status = itemStatus;
            }
            return status;
        }

        /// <summary>
        /// True when both lists hold the same Schedule and Command pairs, in any order.
        /// </summary>
        public static bool CompareSchedules(this IEnumerable<ApplianceControllerInstance.BaseScheduleItem> scheduleItems, List<ApplianceControllerInstance.BaseScheduleItem> applianceItems)
        {
            var pairs = scheduleItems.Select(item => item.Schedule + " " + item.Command).OrderBy(pair => pair, StringComparer.Ordinal);
            var appliancePairs = applianceItems.Select(item => item.Schedule + " " + item.Command).OrderBy(pair => pair, StringComparer.Ordinal);
            return pairs.SequenceEqual(appliancePairs);
        }

        public static string[] ToStringArray(this List<ApplianceControllerInstance.VirtualSource> virtualSources)
        {
            return virtualSources.Select(virtualSource => virtualSource.ToString()).ToArray();
        }
    }
}
