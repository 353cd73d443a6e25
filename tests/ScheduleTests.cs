/*
 * Tests the ScheduleManager reached through the controller's Scheduler. Selecting a schedule
 * writes its items to the appliance and starts its scheduler, and a controller reopened with
 * Steps.Reopen reads the selection back. Further tests cover item round trips, Calendar and None,
 * saving, layout deletes and renames, and name lookups. Items returns what GetScheduleItems
 * reports, which follows the device's items, including changes made on the appliance directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NetworkAPI;
using Xunit;
using static NetworkAPI.ApplianceControllerInstance;

namespace Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// Builds a quoted command with its inner quotes doubled: Apply("Main") gives "ApplyLayout
        /// ""Main""" with the outer quotes included.
        /// </summary>
        static string Apply(string layout)
        {
            return "\"ApplyLayout \"\"" + layout + "\"\"\"";
        }

        static List<BaseScheduleItem> Items(ScheduleManager scheduler)
        {
            List<BaseScheduleItem> items;
            scheduler.GetScheduleItems(out items);
            return items;
        }

        static WeeklySchedule Week(params WeeklyScheduleItem[] items)
        {
            return new WeeklySchedule { Name = "Week", ScheduleItems = items.ToList() };
        }

        static readonly WeeklyScheduleItem Monday = new WeeklyScheduleItem(Apply("Main"), "Monday", new TimeSpan(8, 0, 0));
        static readonly WeeklyScheduleItem Friday = new WeeklyScheduleItem(Apply("Side"), "Friday", new TimeSpan(18, 30, 0));

        [Fact]
        public void SelectedScheduleRunsOnTheDeviceAndIsReadBackByTheNextInit()
        {
            Appliance appliance;
            var scheduler = Controller.Start(out appliance).Scheduler;
            scheduler.Add(Week(Monday, Friday));
            // Selecting Week writes its items in order and starts the scheduler. Each weekly item
            // reads back as its day and HH:mm, followed by the command.
            scheduler.CurrentSchedule = "Week";
            Assert.True(appliance.IsSchedulerRunning);
            Assert.Equal(new[] { "Monday,08:00 " + Apply("Main"), "Friday,18:30 " + Apply("Side") }, Items(scheduler).Select(i => i.Schedule + " " + i.Command));

            var again = Steps.Reopen(appliance).Scheduler;
            // GetNames(true) lists the None and Calendar labels before the saved schedules, and
            // the saved Week items match the device's items.
            Assert.Equal(new[] { ScheduleManager.NoneLabel, ScheduleManager.CalendarLabel, "Week" }, again.GetNames(true));
            Assert.Equal("Week", again.CurrentSchedule);
            Assert.True(again.ScheduleManagerInfo.Schedules[0].Items.CompareSchedules(Items(again)));
        }

        [Fact]
        public void EveryKindOfItemIsReadBackWithItsScheduleAndCommand()
        {
            Appliance appliance;
            var scheduler = Controller.Start(out appliance).Scheduler;
            var items = new BaseScheduleItem[]
            {
                new WeeklyScheduleItem(Apply("Main"), "Sunday", new TimeSpan(7, 5, 30)),
                new MonthlyScheduleItem(Apply("Side"), 31, new DateTime(1, 1, 1, 9, 5, 0)),
                new DateScheduleItem(Apply("Main"), new DateTime(2024, 3, 5, 14, 7, 0)),
                new IntervalScheduleItem("\"SetWindow <l> <w> /S:\"\"Input 1\"\"\"", 90),
            };
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // dates written 05.03.2024 here
            try
            {
                // Schedule text keeps one format even under de-DE. The date item is written
                // dd/MM/yyyy, so 5 March 2024 at 14:07 gives 05/03/2024,14:07. The weekly item
                // drops its seconds, so 7:05:30 gives 07:05, and the interval of 90 is written
                // unnormalised as 0:0:90.
                Assert.Equal(new[] { "Sunday,07:05", "31,09:05", "05/03/2024,14:07", "Interval,0:0:90" }, items.Select(i => i.Schedule));
            }
            finally
            {
                // The culture is restored in finally, so later tests run under the original
                // culture even when the check fails.
                CultureInfo.CurrentCulture = culture;
            }
            // The items go straight onto the appliance, bypassing the manager, and each is read
            // back as the same type with the same text.
            foreach (var item in items)
                Assert.Equal(Appliance.CommandStatus.OK, appliance.AppendScheduleItem(item));

            var read = Items(scheduler);
            Assert.Equal(items.Select(i => i.GetType()), read.Select(i => i.GetType()));
            Assert.Equal(items.Select(i => i.Schedule + " " + i.Command), read.Select(i => i.Schedule + " " + i.Command));
        }

        [Fact]
        public void CalendarOrNoneReplaceTheDeviceItemsAndUnknownNamesChangeNothing()
        {
            Appliance appliance;
            var scheduler = Controller.Start(out appliance).Scheduler;
            // Calendar items are held in ScheduleManagerInfo.Calendar, and selecting the Calendar
            // label writes them to the device.
            scheduler.ScheduleManagerInfo.Calendar.Add(new DateScheduleItem(Apply("Main"), new DateTime(2030, 1, 2, 3, 4, 0)));
            scheduler.CurrentSchedule = ScheduleManager.CalendarLabel;
            Assert.True(scheduler.ScheduleManagerInfo.Calendar.CompareSchedules(Items(scheduler)));

            // An unknown name changes nothing: Calendar stays selected and its one item stays on
            // the device.
            scheduler.CurrentSchedule = "Unknown";
            Assert.Equal(ScheduleManager.CalendarLabel, scheduler.CurrentSchedule);
            Assert.Single(Items(scheduler));

            // Selecting None removes the device's items yet leaves the scheduler running.
            scheduler.CurrentSchedule = ScheduleManager.NoneLabel;
            Assert.Empty(Items(scheduler));
            Assert.True(appliance.IsSchedulerRunning);
        }

        [Fact]
        public void SavingPutsTheScheduleBackOnlyWhenTheDeviceHoldsOtherItems()
        {
            Appliance appliance;
            var scheduler = Controller.Start(out appliance).Scheduler;
            scheduler.Add(Week(Monday, Friday));
            scheduler.CurrentSchedule = "Week";

            // The same items in another order are left as they are.
            appliance.DeleteAllScheduleItems();
            appliance.AppendScheduleItem(Friday);
            appliance.AppendScheduleItem(Monday);
            scheduler.SaveToController();
            Assert.Equal(new[] { "Friday,18:30", "Monday,08:00" }, Items(scheduler).Select(i => i.Schedule));

            // The extra interval item makes the contents differ, so saving rewrites the device
            // with Week's items in their own order and drops the extra item.
            appliance.AppendScheduleItem(new IntervalScheduleItem(Apply("Main"), 60));
            scheduler.SaveToController();
            Assert.Equal(new[] { "Monday,08:00", "Friday,18:30" }, Items(scheduler).Select(i => i.Schedule));
        }

        [Fact]
        public void InitDropsASavedScheduleTheDeviceNoLongerRuns()
        {
            Appliance appliance;
            var scheduler = Controller.Start(out appliance).Scheduler;
            scheduler.Add(Week(Monday));
            scheduler.CurrentSchedule = "Week";
            // The device is cleared behind the manager, so a reopened controller no longer finds
            // Week there and selects None.
            appliance.DeleteAllScheduleItems();
            Assert.Equal(ScheduleManager.NoneLabel, Steps.Reopen(appliance).Scheduler.CurrentSchedule);
        }

        [Fact]
        public void OneSchedulerLoadingLeavesAnotherFreeToSelect()
        {
            Appliance first, second;
            var loading = Controller.Start(out first).Scheduler;
            var other = Controller.Start(out second).Scheduler;
            other.Add(Week(Monday));
            // The handler selects Week on a second, separate scheduler while the first is still
            // loading. Its item still reaches the second appliance.
            loading.ItemChanged += (s, e) => other.CurrentSchedule = "Week";
            loading.LoadFromController();
            Assert.Single(Items(other));
        }

        [Fact]
        public void DeletedLayoutLeavesTheSchedulesAndRenamedOneIsFollowed()
        {
            Appliance appliance;
            var scheduler = Controller.Start(out appliance).Scheduler;
            scheduler.Add(Week(new WeeklyScheduleItem(Apply("Main"), "Monday", TimeSpan.Zero), new WeeklyScheduleItem(Apply("Side"), "Monday", TimeSpan.Zero)));
            var loop = new IntervalSchedule { Name = "Loop" };
            loop.ScheduleItems.Add(new IntervalScheduleItem(Apply("Main"), 30));
            loop.ScheduleItems.Add(new IntervalScheduleItem(Apply("Main") + " /X", 30));
            scheduler.Add(loop);

            // DeleteLayout matches MAIN ignoring case and removes each item whose command is
            // exactly Apply("Main") from both schedules, keeping the one with /X appended.
            // RenameLayout turns Side into Back, and a reopened controller sees both changes
            // saved.
            scheduler.DeleteLayout("MAIN");
            scheduler.RenameLayout("Side", "Back");
            var saved = Steps.Reopen(appliance).Scheduler.ScheduleManagerInfo.Schedules;
            Assert.Equal(new[] { Apply("Back") }, saved[0].Items.Select(i => i.Command));
            Assert.Equal(new[] { Apply("Main") + " /X" }, saved[1].Items.Select(i => i.Command));
        }

        [Fact]
        public void NamesAreFoundIgnoringCaseAndDuplicatesDoNotCountAsExisting()
        {
            Appliance appliance;
            var scheduler = Controller.Start(out appliance).Scheduler;
            scheduler.Add(Week());
            scheduler.Add(new IntervalSchedule { Name = "Loop" });
            // Lookups ignore case. IndexOf counts schedules from 0, so Loop is 1, and it returns
            // -1 for an unknown name and for the None label.
            Assert.True(scheduler.ScheduleNameExists("WEEK"));
            Assert.Equal(new[] { 1, -1, -1 }, new[] { "loop", "Other", ScheduleManager.NoneLabel }.Select(scheduler.IndexOf));

            // Once week duplicates Week ignoring case, ScheduleNameExists reports false while
            // IndexOf still returns the first match. GetNames(false) leaves out the Calendar
            // label.
            scheduler.Add(new IntervalSchedule { Name = "week" });
            Assert.False(scheduler.ScheduleNameExists("Week"));
            Assert.Equal(0, scheduler.IndexOf("WEEK"));
            Assert.Equal(new[] { ScheduleManager.NoneLabel, "Week", "Loop", "week" }, scheduler.GetNames(false));
        }
    }
}
