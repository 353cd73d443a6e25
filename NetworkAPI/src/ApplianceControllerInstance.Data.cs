/*
 * Holds the data types that the appliance controller keeps and serializes to XML: schedule items,
 * virtual sources, connection and error enums, and the ScheduleManager's private schedule-sync
 * methods. Each schedule item turns its timing into a Schedule string that goes before its Command
 * when items are sent to or compared with the appliance. UpdateCurrentSchedule reads the
 * appliance's items through GetScheduleItems and compares them with the stored schedule or
 * calendar. When they differ, ApplySchedule stops the appliance scheduler, clears and refills its
 * items, and starts it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Matrox.Extensions;

namespace NetworkAPI
{
    public partial class ApplianceControllerInstance
    {
        /// <summary>
        /// A one-off item that fires at a single date and time; the private constructor gives
        /// XmlSerializer the parameterless constructor it needs.
        /// </summary>
        public class DateScheduleItem : BaseScheduleItem
        {
            public DateScheduleItem(string command, DateTime dateTime)
                : base(command)
            {
                this.ExecutionDateTime = dateTime;
            }

            private DateScheduleItem()
                : base(string.Empty)
            {

            }

            public DateTime ExecutionDateTime { get; set; }

            /// <summary>
            /// TimeOfDay and DateTime format with the current culture for display, unlike Schedule,
            /// which is fixed.
            /// </summary>
            public string TimeOfDay
            {
                get
                {
                    return ExecutionDateTime.ToShortTimeString();
                }
            }

            public string DateTime
            {
                get
                {
                    return ExecutionDateTime.ToShortDateString();
                }
            }

            /// <summary>
            /// Useful when we append the schedule to the appliance.
            /// </summary>
            public override string Schedule
            {
                get
                {
                    // Day and month always take two digits and the hour uses the 24-hour clock
                    // under the invariant culture, so the appliance string does not depend on the
                    // machine's locale; a time of 14:07 appears as "14:07" after the comma.
                    return ExecutionDateTime.ToString("dd/MM/yyyy,HH:mm", CultureInfo.InvariantCulture);
                }
            }
        }

        public class WeeklyScheduleItem : BaseScheduleItem
        {
            public WeeklyScheduleItem(string command, string dayOfTheWeek, TimeSpan timeOfDay)
                : base(command)
            {
                this.ExecutionTime = timeOfDay;
                this.WeekDay = dayOfTheWeek;
            }

            /// <summary>
            /// A deserialized item without its own values starts as Monday at midnight, with
            /// Command left unset by the base constructor.
            /// </summary>
            private WeeklyScheduleItem()
            {
                ExecutionTime = new TimeSpan();
                this.WeekDay = DayOfWeek.Monday.ToString();
            }

            [XmlIgnore]
            public TimeSpan ExecutionTime { get; set; }
            /// <summary>
            /// XmlSerializer writes and reads ExecutionTime through this string, because TimeSpan
            /// itself is ignored. Text that does not parse, including a missing value, resets the
            /// time to zero instead of failing the whole load.
            /// </summary>
            [XmlElement("ExecutionTime")]
            public string XMLExecutionTime
            {
                get
                {
                    return ExecutionTime.ToString();
                }
                set
                {
                    try
                    {
                        ExecutionTime = TimeSpan.Parse(value);
                    }
                    catch
                    {
                        ExecutionTime = new TimeSpan();
                    }
                }
            }
            public string WeekDay { get; set; }

            public string TimeOfDay
            {
                get
                {
                    // The TimeSpan ticks become a DateTime on day one, so only the time of day is
                    // formatted; a negative span makes the DateTime constructor throw.
                    return new DateTime(ExecutionTime.Ticks).ToShortTimeString();
                }
            }

            public string DayOfTheWeek
            {
                get
                {
                    return WeekDay;
                }
            }

            public override string Schedule
            {
                get
                {
                    // WeekDay "Monday" with 9 hours 30 minutes gives "Monday,09:30". A span of 25
                    // hours rolls into the next day on the DateTime and prints "01:00".
                    return WeekDay + "," + new DateTime(ExecutionTime.Ticks).ToString("HH:mm", CultureInfo.InvariantCulture);
                }
            }
        }

        public class MonthlyScheduleItem : BaseScheduleItem
        {
            /// <summary>
            /// Only the hour and minute of timeOfDay reach Schedule; its date part is not used.
            /// </summary>
            public MonthlyScheduleItem(string command, uint dayOfTheMonth, DateTime timeOfDay)
                : base(command)
            {
                this.dayOfTheMonth = dayOfTheMonth;
                this.timeOfDay = timeOfDay;
            }

            public override string Schedule
            {
                get
                {
                    // Day 15 at 08:00 gives "15,08:00"; the day number is written as given, with
                    // no range check.
                    return dayOfTheMonth + "," + this.timeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture);
                }
            }

            private DateTime timeOfDay;
            private uint     dayOfTheMonth;
        }

        public class IntervalScheduleItem : BaseScheduleItem
        {
            public IntervalScheduleItem(string command, Int32 interval)
                : base(command)
            {
                this.Interval = interval;
            }

            /// <summary>
            /// Needed for serialisation
            /// </summary>
            private IntervalScheduleItem()
            { }

            /// <summary>
            /// minutes always set to 0 so it wont be an interval in minute but in seconds
            /// </summary>
            public override string Schedule
            {
                get
                {
                    // An Interval of 30 gives "Interval,0:0:30"; the value is written unpadded in
                    // the last field.
                    return "Interval,0:0:" + this.Interval.ToString();
                }
            }
            public Int32 Interval
            {
                get;
                set;
            }
        }

        public enum MarqueeLocation
        {
            Top,
            Middle,
            Bottom
        }

        public partial class ScheduleManager
        {
            #region "Constants"
            /// <summary>
            /// A schedule name equal to this label counts as valid without any item check and makes
            /// UpdateCurrentSchedule return at once. Both comparisons ignore case.
            /// </summary>
            public static string NoneLabel = string.Empty;
            #endregion

            #region "Private members"
            private bool loadingData = false;
            #endregion

            #region "Private methods"

            /// <summary>
            /// A null schedule does nothing. Otherwise the scheduler is stopped before its items
            /// are deleted and appended one by one, then restarted, so it does not run against a
            /// half-built list. The status each append returns is not checked.
            /// </summary>
            private void ApplySchedule(DateSchedule schedule)
            {
                if (schedule != null)
                {
                    appliance.StopScheduler();

                    /* Delete All current schedule items */
                    appliance.DeleteAllScheduleItems();

                    foreach (var item in schedule)
                    {
                        appliance.AppendScheduleItem(item);
                    }

                    appliance.StartScheduler();
                }
            }

            /// <summary>
            /// A name that matches a stored schedule or the calendar label is valid only when
            /// GetScheduleItems returns at least one item. Any other name is invalid, and a null
            /// name throws on Equals.
            /// </summary>
            private bool IsCurrentScheduleValid(string scheduleName)
            {
                if (scheduleName.Equals(NoneLabel, StringComparison.InvariantCultureIgnoreCase))
                    return true;
                int index = IndexOf(scheduleName);
                if (index != -1 || scheduleName.Equals(ScheduleManager.CalendarLabel, StringComparison.InvariantCultureIgnoreCase))
                {
                    List<BaseScheduleItem> scheduleItems;
                    this.GetScheduleItems(out scheduleItems);
                    if (scheduleItems.Count == 0)
                        return false;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Update the current schedule by comparing the current appliance schedule items with the loaded schedule schedule items.
            /// </summary>
            private void UpdateCurrentSchedule()
            {
                // Holding the Schedules collection as the lock keeps the lookup, comparison and
                // reapply together against other code that locks the same object.
                lock (ScheduleManagerInfo.Schedules)
                {
                    int index = -1;
                    List<BaseScheduleItem> scheduleItems = null;

                    if (CurrentSchedule.Equals(NoneLabel, StringComparison.InvariantCultureIgnoreCase))
                        return;
                    index = IndexOf(CurrentSchedule);

                    // A name found by IndexOf is handled as a stored schedule even if it also
                    // equals the calendar label.
                    if (index != -1)
                    {
                        this.GetScheduleItems(out scheduleItems);

                        // CompareSchedules sorts the "Schedule Command" strings on both sides, so
                        // the same items in another order match and cause no reapply. A missing or
                        // extra item triggers ApplySchedule.
                        if (!this.ScheduleManagerInfo.Schedules[index].Items.CompareSchedules(scheduleItems))
                        {
                            ApplySchedule(ScheduleManagerInfo.Schedules[index]);
                        }
                    }
                    else if (CurrentSchedule.Equals(ScheduleManager.CalendarLabel, StringComparison.InvariantCultureIgnoreCase))
                    {
                        List<BaseScheduleItem> items;
                        this.GetScheduleItems(out items);
                        if (!ScheduleManagerInfo.Calendar.ToList().CompareSchedules(items))
                        {
                            ApplySchedule(ScheduleManagerInfo.Calendar);
                        }
                    }
                }
            }

            /// <summary>
            /// Any change to the Schedules collection, whether add, remove, replace or reset, is
            /// passed on as one ItemChanged event with empty EventArgs, and only when a handler is
            /// attached.
            /// </summary>
            private void Schedules_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                if (ItemChanged != null) ItemChanged(this, new EventArgs());
            }
            #endregion

            [XmlRoot("ScheduleManager")]
            public class ScheduleManagerInformation
            {
                /// <summary>
                /// With XmlElement on a collection, each schedule is written as a repeated
                /// "Schedules" element directly under the root, with no wrapper element.
                /// </summary>
                [XmlElement("Schedules")]
                public ObservableCollection<BaseSchedule> Schedules { get; set; }
                [XmlElement("Calendar")]
                public DateSchedule Calendar { get; set; }
                public string CurrentSchedule { get; set; }
            }
        }

        public sealed class ControllerScheduleChangedEventArgs : EventArgs
        {
            private bool scheduleExists;

            public ControllerScheduleChangedEventArgs(bool scheduleExists)
            {
                this.scheduleExists = scheduleExists;
            }

            public bool ScheduleExists
            {
                get
                {
                    return this.scheduleExists;
                }
            }
        }

        /// <summary>
        /// These attributes let XmlSerializer write and read WeeklyScheduleItem and
        /// IntervalScheduleItem where a BaseScheduleItem is declared.
        /// </summary>
        [XmlInclude(typeof(WeeklyScheduleItem))]
        [XmlInclude(typeof(IntervalScheduleItem))]
        public abstract class BaseScheduleItem
        {
            public BaseScheduleItem(string command)
            { Command = command; }

            public BaseScheduleItem()
            { }

            public abstract string Schedule { get; }
            public string Command { get; set; }
        }

        /// <summary>
        /// Members take values from zero in declaration order, with Success as 0, so inserting a
        /// member shifts the numbers of those after it.
        /// </summary>
        public enum InitError
        {
            Success,
            InvalidPassword,
            InvalidIP,
            UnableToStart,
            Canceled,
            IncompatibleSoftwareVersions,
            ConnectionToNotStartedSecondaryDevice,
            ConnectionToAlreadyStartedSecondaryDevice,
            ConnectionInLiveBezelMode,
            DisplaySettingsError,
            BezelManagementPreparationError,
            StartFailedDueToDevice,
        }

        public enum ConnectionStatuses
        {
            ConnectionInitiated,
            StartingAppliance,
            RetrievingData,
            ConnectionCompleted,
            InvalidIP,
            Disconnected,
        }

        public class VirtualSource : ICloneable
        {
            public VirtualSource()
            {
                this.Sources = new List<string>();
            }

            public string Name
            {
                get;
                set;
            }

            public uint Interval
            {
                get;
                set;
            }

            public List<string> Sources
            {
                get;
                set;
            }

            /// <summary>
            /// ApplianceExtension.ToStringArray relies on this to list sources by name.
            /// </summary>
            public override string ToString()
            {
                return this.Name;
            }

            /// <summary>
            /// deep cloning
            /// </summary>
            /// <returns></returns>
            public object Clone()
            {
                var virtualSource = new VirtualSource()
                {
                    Interval = this.Interval,
                    Name = this.Name,
                    Sources = new List<string>(this.Sources.Count),
                };
                // string.Clone returns the same instance, which is harmless because strings are
                // immutable; the new list itself is separate, so adding to or removing from one
                // copy leaves the other unchanged.
                this.Sources.ForEach(item => virtualSource.Sources.Add(item.Clone() as string));

                return virtualSource;
            }

            /// <summary>
            /// This is an overload, not an override of object.Equals, so collections that use
            /// default equality do not call it. A null argument, or a null Sources on either side,
            /// throws. Names are compared ordinally and case-sensitively, and sources must match in
            /// the same order.
            /// </summary>
            public bool Equals(VirtualSource virtualSource)
            {
                var areListEqual = Sources.SequenceEqual(virtualSource.Sources);

                return (Interval == virtualSource.Interval &&
                        string.Equals(Name, virtualSource.Name) &&
                        areListEqual != false &&
                        Sources.Count == virtualSource.Sources.Count
                       );
            }
        }

        public class VirtualSourceList
        {
            public VirtualSourceList()
            {
                this.Items = new List<VirtualSource>();
            }
            /// <summary>
            /// Each source is written as a repeated "VirtualSources" element with no wrapper.
            /// </summary>
            [XmlElement("VirtualSources")]
            public List<VirtualSource> Items
            {
                get;
                set;
            }

            /// <summary>
            /// Works as an upsert keyed on Name, compared case-sensitively: an unknown name is
            /// appended, and a known name replaces the first entry with that name, keeping its
            /// position. For example, setting "Lobby" twice leaves one "Lobby" entry holding the
            /// second object.
            /// </summary>
            public void Set(VirtualSource virtualSource)
            {
                if (Items.Exists(element => element.Name == virtualSource.Name) == false)
                {
                    Items.Add(virtualSource);
                    return;
                }
                int index = Items.FindIndex(element => element.Name == virtualSource.Name);
                if(index != -1) 
                    Items[index] = virtualSource;
            }
        }

        /// <summary>
        /// A declaration of the extended type of a layer content. 
        /// This declaration should be consistent with the ExtendedType 
        /// property set in the layer's content by the set layer content request.
        /// </summary>
        /// <remarks> Look to set_layer_content request documentation in the appliance Network API documentation 
        /// for more details on command parameters.</remarks>
        public enum ExtendedType
        {
            /// <summary>
            /// Content is not an extended type (for example, it is a DVI source).
            /// </summary>
            Undefined,
            /// <summary>
            /// An MS Power Point file.
            /// </summary>
            PowerPoint,
            /// <summary>
            /// \deprecated Use ThirdPartyApp instead..
            /// </summary>
            VNC,
            /// <summary>
            /// Internet Explorer.
            /// </summary>
            IE,
            /// <summary>
            /// Google Chrome.
            /// </summary>
            Chrome,
            /// <summary>
            /// Microsoft Edge.
            /// </summary>
            Edge,
            /// <summary>
            /// A third-party user application.
            /// </summary>
            ThirdPartyApp
        }

        #region "Delegates"
        public delegate void ConnectionStatusChangedEvent(object sender, ConnectionStatusEventArgs args);
        #endregion
    }
}
