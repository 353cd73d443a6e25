using Matrox.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace NetworkAPI
{
    /// <summary>
    /// Represents an instance of the appliance controller.
    /// </summary>
    public partial class ApplianceControllerInstance
    {
        #region Classes

        /// <summary>
        /// Encapsulates a <see cref="List<Appliance.StreamingWindow>" />.
        /// </summary>
        public class StreamingWindowList : IEnumerable
        {
            // Declare the list of windows.
            List<Appliance.StreamingWindow> windowList = new List<Appliance.StreamingWindow>();

            // Declare a list of z-Ordered indexes.
            List<int> zOrderList = new List<int>();

            // Keep a referencen to the lock objects
            object listLock = new object();

            object zOrderListLock = new object();

            /// <summary>
            /// Semaphore
            /// </summary>
            public object ListLock
            {
                get
                {
                    return this.listLock;
                }
            }

            /// <summary>
            /// Gets the count.
            /// </summary>
            /// <value>
            /// The count.
            /// </value>
            public int Count
            {
                get
                {
                    return this.windowList.Count;
                }
            }

            /// <summary>
            /// Returns back a copy of the zOrder.
            /// </summary>
            /// <value>
            /// The z ordered list.
            /// </value>
            public List<int> ZOrderedList
            {
                get
                {
                    lock (this.zOrderListLock)
                    {
                        // Returns a snapshot, so callers can iterate it while the list is being
                        // re-sorted. The stored indexes refer to positions in windowList.
                        return new List<int>(this.zOrderList);
                    }
                }
            }

            // brackets for index accessor
            public Appliance.StreamingWindow this[int index]
            {
                get
                {
                    lock (listLock) return windowList[index];
                }
                set
                {
                    lock (listLock)
                    {
                        windowList[index] = value;
                        // Replacing a window can change Z values, so indexes and the z-order are
                        // rebuilt while listLock is still held.
                        SortByZOrder();
                    }
                }
            }

            /// <summary>
            /// Add a streaming window object to the list and sorts the list by the Z value of each streaming window.
            /// </summary>
            /// <param name="window"></param>
            public void Add(Appliance.StreamingWindow window)
            {
                lock (listLock)
                {
                    windowList.Add(window);
                    SortByZOrder();
                }
            }

            public void Add(List<Appliance.StreamingWindow> windowList)
            {
                lock (listLock)
                {
                    // AddRange keeps the given windows in their order. The whole batch is sorted
                    // once instead of once per window.
                    this.windowList.AddRange(windowList);
                    SortByZOrder();
                }
            }

            public void RemoveAt(int index)
            {
                lock (listLock)
                {
                    windowList.RemoveAt(index);
                    SortByZOrder();
                }
            }

            public void Clear()
            {
                // The two locks are taken one after the other, never nested. Between them, a
                // reader of ZOrderedList can still see indexes for windows that have already been
                // removed.
                lock (listLock) windowList.Clear();
                lock (zOrderListLock) zOrderList.Clear();
            }

            public List<Appliance.StreamingWindow> GetCopy()
            {
                // This copy is taken under listLock, as the indexer is. The new list holds the
                // same window objects, so changes to a window are seen through both lists.
                lock (listLock) return new List<Appliance.StreamingWindow>(windowList);
            }

            /// <summary>
            /// Enumerates the list in no particular order.
            /// </summary>
            /// <returns></returns>
            public IEnumerator GetEnumerator()
            {
                // Enumerates in windowList order, which is insertion order, not Z order. Use
                // ZOrderedList for stacking depth.
                return new StreamingWindowListEnumerator(this);
            }

            /// <summary>
            /// Sorts the list by the Z value of each streaming window.
            /// </summary>
            public void SortByZOrder()
            {
                // Every window's Index is first reset to its current list position. zOrderList
                // stores these indexes, so they must be fresh after any add, remove or replace.
                int count = 0;

                // Callers that hold listLock get a consistent result. The mutators below always
                // call this inside that lock.
                foreach (Appliance.StreamingWindow w in this.windowList)
                {
                    w.Index = count++;
                }

                List<Appliance.StreamingWindow> tmpList = new List<Appliance.StreamingWindow>(this.windowList);
                // Sort into ascending Z on a copy, so windowList keeps insertion order and each
                // window's Index stays equal to its position in windowList.
                tmpList.Sort((window1, window2) => window1.Z.CompareTo(window2.Z));
                int z = 0;
                lock (this.zOrderListLock)
                {
                    this.zOrderList.Clear();
                    foreach (Appliance.StreamingWindow w in tmpList)
                    {
                        // Z values are renumbered densely from zero in ascending order. For
                        // example, input Z values 5, 2 and 9 become 1, 0 and 2, whatever gaps or
                        // duplicates were there.
                        w.Z = z++;
                        this.zOrderList.Add(w.Index);
                    }
                    // After the reverse, zOrderList runs from the top-most window to the
                    // bottom-most. Entry 0 is the Index of the window with the highest Z.
                    this.zOrderList.Reverse();
                }
            }

            /// <summary>
            /// Enumerator for the <see cref="List<Appliance.StreamingWindow>" /> object.
            /// </summary>
            private class StreamingWindowListEnumerator : IEnumerator
            {
                ApplianceControllerInstance.StreamingWindowList list;

                public StreamingWindowListEnumerator(ApplianceControllerInstance.StreamingWindowList list)
                {
                    this.list = list;
                }

                int position = -1;

                public object Current
                {
                    get
                    {
                        // Each read goes through the locked indexer, but nothing locks the list
                        // across the whole enumeration.
                        return list[position];
                    }
                }

                public bool MoveNext()
                {
                    // Count is read again on every step. If windows are removed while enumerating,
                    // the walk stops early instead of running past the end.
                    if (position < list.Count - 1)
                    {
                        position++;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                public void Reset()
                {
                    position = -1;
                }
            }
        }

        /// <summary>
        /// Encapsulates the current connection status.
        /// </summary>
        public sealed class ConnectionStatusEventArgs : EventArgs
        {
            public ConnectionStatusEventArgs(ApplianceControllerInstance.ConnectionStatuses status)
            {
                Status = status;
            }

            #region Properties

            /// <summary>
            /// Gets or sets the current connection status.
            /// </summary>
            /// <value>
            /// The status.
            /// </value>
            public ApplianceControllerInstance.ConnectionStatuses Status { get; set; }

            #endregion
        }

        /// <summary>
        /// Encapsulates a Layout Selection Event.
        /// </summary>
        public sealed class LayoutSelectionChangedEventArgs : EventArgs
        {
            public LayoutSelectionChangedEventArgs(string previousLayout)
            {
                PreviousLayout = previousLayout;
            }   
         
            #region Properties

            /// <summary>
            /// Gets the previous layout.
            /// </summary>
            /// <value>
            /// The previous layout.
            /// </value>
            public string PreviousLayout { get; set; }

            #endregion
        }

        /// <summary>
        /// Encapsulates the password event.
        /// </summary>
        [Serializable()]
        public sealed class PasswordRequestedEventArgs : EventArgs
        {
            public PasswordRequestedEventArgs()
            {
            }

            /// <summary>
            /// Gets or sets the password.
            /// </summary>
            /// <value>
            /// The password.
            /// </value>
            public string Password { get; set; }
        }

        /// <summary>
        /// Encapsulates the delete all event.
        /// </summary>
        [Serializable()]
        public sealed class DeleteAllRequestEventArgs : EventArgs
        {
            public DeleteAllRequestEventArgs()
            {
            }

            /// <summary>
            /// Gets or sets a value indicating whether [should delete].
            /// </summary>
            /// <value>
            /// 	<c>true</c> if [should delete]; otherwise, <c>false</c>.
            /// </value>
            public bool ShouldDelete { get; set; }
        }

        /// <summary>
        /// Encapsulates the relocate window event.
        /// </summary>
        [Serializable()]
        public sealed class RelocateWindowRequestedEventArgs : EventArgs
        {
            public RelocateWindowRequestedEventArgs()
            {
                Canceled = false;
                OverlapAllowed = false;
            }

            /// <summary>
            /// Gets or sets a value indicating whether [canceled].
            /// </summary>
            /// <value>
            /// 	<c>true</c> if [canceled]; otherwise, <c>false</c>.
            /// </value>
            public bool Canceled { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [overlap allowed].
            /// </summary>
            /// <value>
            /// 	<c>true</c> if [overlap allowed]; otherwise, <c>false</c>.
            /// </value>
            public bool OverlapAllowed { get; set; }
        }

        /// <summary>
        /// Asynchronous activity disposable class.
        /// </summary>
        protected class NetworkActivity : IDisposable
        {
            // The number of activities currently active.
            private static int counter;

            private bool hasActivity;

            // The parent instance doing the activity.
            private ApplianceControllerInstance parent;

            public NetworkActivity(ApplianceControllerInstance parent)
            {
                this.parent = parent;
                // The counter is static, so it is shared by all controller instances. The BeginNetworkActivity event
                // fires only on the transition from no activity to some activity.
                if (Interlocked.Increment(ref counter) == 1 && this.parent.BeginNetworkActivity != null)
                {
                    this.parent.BeginNetworkActivity(this.parent, new EventArgs());
                }

                hasActivity = true;
            }

            // Destructor for network activity
            ~NetworkActivity()
            {
                // This runs on the finalizer thread when Dispose was never called. The idle event
                // can then fire late and on that thread.
                Free();
            }

            // Attached to the using(){} statement.
            public void Dispose()
            {
                Free();
            }

            // Indicates the end of the asynchronous activity.
            private void Free()
            {
                if (hasActivity)
                {
                    // Free runs at most once because of hasActivity, even when both Dispose and
                    // the finalizer run. When the count returns to zero, EndNetworkActivity is raised.
                    // Trigger the event if no other activity is running
                    if (Interlocked.Decrement(ref counter) == 0 && parent != null && parent.EndNetworkActivity != null)
                    {
                        parent.EndNetworkActivity(this, new EventArgs());
                    }

                    // The parent reference is dropped after release, so a later finalizer call
                    // does nothing.
                    parent = null;
                    hasActivity = false;
                }
            }
        }


        /// <summary>
        /// Asynchronous connection disposable class.
        /// </summary>
        protected class NetworkConnection : IDisposable
        {
            // The number of connections currently active.
            private static int counter;

            private bool hasActivity;

            // The parent instance doing the activity.
            private ApplianceControllerInstance parent;

            public NetworkConnection(ApplianceControllerInstance parent)
            {
                this.parent = parent;
                // Same scheme as NetworkActivity, with a separate static counter. BeginNetworkConnection marks the
                // first open connection and EndNetworkConnection marks the last one closed.
                if (Interlocked.Increment(ref counter) == 1 && this.parent.BeginNetworkConnection != null)
                {
                    this.parent.BeginNetworkConnection(this.parent, new EventArgs());
                }

                hasActivity = true;
            }

            // Destructor for network connection
            ~NetworkConnection()
            {
                Free();
            }

            // Attached to the using(){} statement.
            public void Dispose()
            {
                Free();
            }

            // Indicates the end of the asynchronous activity.
            private void Free()
            {
                if (hasActivity)
                {
                    // Trigger the event if no other activity is running
                    if (Interlocked.Decrement(ref counter) == 0 && parent != null && parent.EndNetworkConnection != null)
                    {
                        parent.EndNetworkConnection(this, new EventArgs());
                    }

                    parent = null;
                    hasActivity = false;
                }
            }
        }

        /// <summary>
        /// Encapsulates the marquee font event.
        /// </summary>
        public class MarqueeFontEventArgs : EventArgs
        {
            public MarqueeFontEventArgs(Appliance.TextOverlay marqueeData, int height)
            {
                MarqueeData = marqueeData;
                Height = height;
            }
            #region Properties

            public Appliance.TextOverlay MarqueeData { get; private set; }

            public int Height { get; private set; }

            #endregion
        }

        /// <summary>
        /// Compares windows by the area of their position.
        /// </summary>
        private class DescendingWindowComparer : IComparer<int>
        {
            private List<NetworkAPI.Appliance.StreamingWindow> windows;

            public DescendingWindowComparer(List<NetworkAPI.Appliance.StreamingWindow> windows)
            {
                this.windows = windows;
            }

            public int Compare(int x, int y)
            {
                // Plain subtraction of areas. Very large areas could overflow int and flip the
                // sign of the result.
                return windows[x].Position.GetArea() - windows[y].Position.GetArea();
            }
        }

        /// <summary>
        /// Return the rectangle that's the most to the upper-left.
        /// </summary>
        private class AscendingRectComparer : IComparer<Rectangle>
        {
            public int Compare(Rectangle x, Rectangle y)
            {
                // Smaller area sorts first. Among equal areas, the higher rectangle comes first,
                // then the one further left.
                if (x.Equals(y))
                {
                    return 0;
                }

                int areaDifference = x.GetArea() - y.GetArea();
                if (areaDifference != 0)
                {
                    return areaDifference;
                }
                else
                {
                    if (x.Top == y.Top)
                    {
                        return x.Left - y.Left;
                    }
                    else
                    {
                        return x.Top - y.Top;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts a Rectangle array in ascending order.
        /// </summary>
        private class AreaSorter : IComparer<System.Drawing.Rectangle>
        {
            public int Compare(System.Drawing.Rectangle x, System.Drawing.Rectangle y)
            {
                // Compares position only and ignores size. Rectangles at the same location count
                // as equal.
                if (x.Location == y.Location)
                    return 0;
                if (x.Top == y.Top)
                    return x.Left - y.Left;
                return x.Top - y.Top;
            }
        }

        #region Schedule Manager

        /// <summary>
        /// Date-time based schedule item.
        /// </summary>
        public class DateSchedule : List<DateScheduleItem>
        {
        }

        /// <summary>
        /// Base class containing shared members among the various schedule item types.
        /// </summary>
        [XmlInclude(typeof(WeeklySchedule))]
        [XmlInclude(typeof(IntervalSchedule))]
        public abstract class BaseSchedule
        {
            #region Properties

            /// <summary>
            /// The schedule's name.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets the list containing all items that will be run in the schedule as if it was owned by an Appliance object.
            /// </summary>
            public abstract List<BaseScheduleItem> Items { get; }

            #endregion

            /// <summary>
            /// Removes all items based on the given layout. Must always be called before deleting
            /// a layout to avoid any conflicts.
            /// </summary>
            /// <param name="layout">The name of the layout to remove from the schedule.</param>
            public abstract void RemoveAllLayouts(string layout);

            /// <summary>
            /// Changes the layout names for all folder items to be as in the new.
            /// </summary>
            /// <param name="oldName">The old name of the layout.</param>
            /// <param name="newName">The name the layout should be renamed to.</param>
            public abstract void RenameAllLayouts(string oldName, string newName);
        }

        /// <summary>
        /// Encapsulates schedules which can contain multiple items without
        /// any reference of the date, time, or order at which they will be 
        /// executed. Contains items of type <see cref="IntervalScheduleItem"/>.
        /// </summary>
        public class IntervalSchedule : BaseSchedule
        {
            public IntervalSchedule()
            {
                ScheduleItems = new List<IntervalScheduleItem>();
            }

            #region Properties

            /// <summary>
            /// A list of all items in the schedule.
            /// </summary>
            public List<IntervalScheduleItem> ScheduleItems { get; set; }

            /// <summary>
            /// Gets all items contained in the schedule generically.
            /// Order is irrelevant.
            /// </summary>
            public override List<BaseScheduleItem> Items
            {
                // Returns a new list each time, so adding to or removing from the result does not
                // change ScheduleItems.
                get { return ScheduleItems.ToList<BaseScheduleItem>(); }
            }

            #endregion

            public override void RemoveAllLayouts(string layout)
            {
                // Removes only items whose whole command is exactly the quoted ApplyLayout form
                // for this layout, ignoring case. With layout X, the command must be "ApplyLayout
                // ""X""" including the outer quotes. Commands that contain the layout as part of a
                // longer command are kept.
                ScheduleItems.RemoveAll(x => x.Command.Equals(string.Format("\"ApplyLayout \"\"{0}\"\"\"", layout), StringComparison.InvariantCultureIgnoreCase));
            }

            public override void RenameAllLayouts(string oldName, string newName)
            {
                foreach (IntervalScheduleItem item in ScheduleItems)
                {
                    string s = "\"ApplyLayout \"\"{0}\"\"\"";
                    // Replace is ordinal and case-sensitive, unlike the case-insensitive match
                    // used in RemoveAllLayouts. A command whose case differs is removed there but
                    // not renamed here.
                    item.Command = item.Command.Replace(string.Format(s, oldName), string.Format(s, newName));
                }
            }
        }

        /// <summary>
        /// Encapsulates schedules which can contain multiple items that will be executed
        /// on specified days or days of a week, at a specified time. Contains items of
        /// type <see cref="WeeklyScheduleItem"/>.
        /// </summary>
        public class WeeklySchedule : BaseSchedule
        {
            public WeeklySchedule()
            {
                ScheduleItems = new List<WeeklyScheduleItem>();
            }

            #region Properties

            /// <summary>
            /// A list of all items in the schedule.
            /// </summary>
            public List<WeeklyScheduleItem> ScheduleItems { get; set; }

            /// <summary>
            /// Gets all items contained in the schedule generically.
            /// Order is irrelevant.
            /// </summary>
            public override List<BaseScheduleItem> Items
            {
                get { return ScheduleItems.ToList<BaseScheduleItem>(); }
            }

            #endregion

            public override void RemoveAllLayouts(string layout)
            {
                // Same exact-match rule as in IntervalSchedule.RemoveAllLayouts.
                ScheduleItems.RemoveAll(x => x.Command.Equals(string.Format("\"ApplyLayout \"\"{0}\"\"\"", layout), StringComparison.InvariantCultureIgnoreCase));
            }

            public override void RenameAllLayouts(string oldName, string newName)
            {
                foreach (WeeklyScheduleItem item in ScheduleItems)
                {
                    string s = "\"ApplyLayout \"\"{0}\"\"\"";
                    // Same case-sensitive replace as in IntervalSchedule.RenameAllLayouts.
                    item.Command = item.Command.Replace(string.Format(s, oldName), string.Format(s, newName));
                }
            }
        }

        /// <summary>
        /// Encapsulates utilties related to Scheduling within the device.
        /// </summary>
        public partial class ScheduleManager
        {
            public const string CalendarLabel = "\"Calendar\"";

            public ScheduleManager()
            {
                appliance = null;
                ScheduleManagerInfo = new ScheduleManagerInformation();
                ScheduleManagerInfo.Calendar = new DateSchedule();
                ScheduleManagerInfo.Schedules = new System.Collections.ObjectModel.ObservableCollection<BaseSchedule>();
                // This assignment runs while appliance is still null, so the setter returns at
                // once and CurrentSchedule is left unset here.
                CurrentSchedule = NoneLabel;
                ScheduleManagerInfo.Schedules.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Schedules_CollectionChanged);
            }

            /// <summary>
            /// Represents a change in the manager.
            /// </summary>
            public event EventHandler ItemChanged;

            #region Properties

            /// <summary>
            /// Contains all of the schedules information.
            /// </summary>
            public ScheduleManagerInformation ScheduleManagerInfo { get; set; }

            /// <summary>
            /// Indicates the Appliance object that is being used to access the schedules.
            /// </summary>
            private Appliance appliance;

            /// <summary>
            /// Sets the appliance used to access the schedules.
            /// </summary>
            /// <value>
            /// The appliance.
            /// </value>
            public Appliance Appliance
            {
                set
                {
                    appliance = value;
                }
            }

            /// <summary>
            /// Gets or sets the schedule that is currently loaded on the device.
            /// </summary>
            /// <value>
            /// The currently set schedule.
            /// </value>
            public string CurrentSchedule
            {
                get { return ScheduleManagerInfo.CurrentSchedule; }
                set
                {
                    // Without an appliance, the value is dropped, not stored.
                    if (appliance == null)
                    {
                        return;
                    }

                    // While loading, the value is only recorded. The device scheduler is not
                    // touched and nothing is saved back.
                    if (loadingData)
                    {
                        ScheduleManagerInfo.CurrentSchedule = value;
                        return;
                    }

                    if (ScheduleManagerInfo.CurrentSchedule.Equals(value, StringComparison.InvariantCultureIgnoreCase) || loadingData)
                    {
                        return;
                    }

                    // IndexOf returns -1 for the none label and for the calendar label, so both
                    // are handled in the branch below.
                    int index = IndexOf(value);

                    if (-1 == index)
                    {
                        // A name that is neither a known schedule nor one of the two labels
                        // changes nothing, but it is still saved and reported as a change.
                        if (value == CalendarLabel)
                        {
                            ApplySchedule(ScheduleManagerInfo.Calendar);
                            this.ScheduleManagerInfo.CurrentSchedule = value;
                        }
                        else if (value == NoneLabel)
                        {
                            // Clears the device scheduler so that no items run for "none". The
                            // scheduler is stopped while its items are deleted.
                            this.appliance.StopScheduler();
                            appliance.DeleteAllScheduleItems();
                            this.appliance.StartScheduler();
                            this.ScheduleManagerInfo.CurrentSchedule = value;
                        }

                        SaveToController();
                        if (ItemChanged != null)
                            ItemChanged(this, EventArgs.Empty);
                        return;
                    }
                    else if (index > -1)
                    {
                        ApplySchedule(this.ScheduleManagerInfo.Schedules[index]);
                    }

                    ScheduleManagerInfo.CurrentSchedule = value;
                    SaveToController();

                    if (ItemChanged != null)
                        ItemChanged(this, EventArgs.Empty);
                }
            }

            #endregion

            private void ApplySchedule(BaseSchedule schedule)
            {
                if (schedule != null)
                {
                    // The scheduler is stopped while its items are replaced. A null schedule
                    // leaves the device as it is.
                    appliance.StopScheduler();
                    appliance.DeleteAllScheduleItems();

                    // Append the items from the loaded device schedule.
                    foreach (BaseScheduleItem item in schedule.Items)
                    {
                        appliance.AppendScheduleItem(item);
                    }

                    appliance.StartScheduler();
                }
            }


            #region Methods

            /// <summary>
            /// Adds a schedule to the collection.
            /// </summary>
            /// <param name="schedule">The schedule to be added.</param>
            public void Add(BaseSchedule schedule)
            {
                lock (this)
                {
                    ScheduleManagerInfo.Schedules.Add(schedule);
                    if (ItemChanged != null)
                        ItemChanged(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Gets the names of the different schedules available.
            /// </summary>
            /// <param name="includeCalander">if set to <c>true</c> [include calander].</param>
            /// <returns></returns>
            public string[] GetNames(bool includeCalander)
            {
                List<string> names = new List<string>();
                names.Add(NoneLabel);
                if (includeCalander)
                    names.Add(CalendarLabel);

                foreach (BaseSchedule schedule in ScheduleManagerInfo.Schedules)
                    names.Add(schedule.Name);

                return names.ToArray();
            }
            
            /// <summary>
            /// Saves the manager to the controller client.
            /// </summary>
            public void SaveToController()
            {
                XmlSerializer serializer = new XmlSerializer(this.ScheduleManagerInfo.GetType());
                XmlWriterSettings writerSettings = new XmlWriterSettings();
                // Writes UTF-16 without a byte order mark into a .NET string. The XML declaration
                // then reports utf-16.
                writerSettings.Encoding = new UnicodeEncoding(false, false);	// no BOM in a .NET string
                writerSettings.Indent = false;
                writerSettings.OmitXmlDeclaration = false;

                // Serialize the XML to a string
                StringWriter textWriter = new StringWriter();
                using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, writerSettings))
                {
                    serializer.Serialize(xmlWriter, this.ScheduleManagerInfo);
                }

                // The XML is HTML-encoded before it is stored. LoadFromController decodes it
                // before deserializing, and the two must stay paired.
                appliance.SetControllerClientData(ClientName, this.GetType().ToString(), WebUtility.HtmlEncode(textWriter.ToString()));
                UpdateCurrentSchedule();
                if (ItemChanged != null)
                    ItemChanged(this, EventArgs.Empty);
            }

            /// <summary>
            /// Reads the schedules information from the controller.
            /// </summary>
            public void LoadFromController()
            {
                if (appliance == null)
                    return;

                // loadingData makes the CurrentSchedule setter store the name without pushing it
                // to the device. The finally block clears the flag even when an error is thrown.
                loadingData = true;

                try
                {
                    string scheduler;
                    ScheduleManagerInformation information = new ScheduleManagerInformation();
                    try
                    {
                        // Missing, empty or unreadable data all fall back to an empty calendar, no
                        // schedules, and the none label.
                        if (appliance.GetControllerClientData(ClientName, this.GetType().ToString(), out scheduler) == Appliance.ErrorCode.NO_ERROR && scheduler != string.Empty)
                        {
                            // Get the default schedules 
                            XmlSerializer serializer = new XmlSerializer(information.GetType());

                            using (TextReader reader = new StringReader(WebUtility.HtmlDecode(scheduler)))
                            {
                                information = (ScheduleManagerInformation)serializer.Deserialize(reader);
                            }
                        }
                        else
                        {
                            information.Calendar = new DateSchedule();
                            information.Schedules = new System.Collections.ObjectModel.ObservableCollection<BaseSchedule>();
                            information.CurrentSchedule = NoneLabel;
                        }
                    }
                    catch
                    {
                        information.Calendar = new DateSchedule();
                        information.Schedules = new System.Collections.ObjectModel.ObservableCollection<BaseSchedule>();
                        information.CurrentSchedule = NoneLabel;
                    }

                    ScheduleManagerInfo.Calendar = information.Calendar;
                    // The new collection gets the CollectionChanged handler that the constructor
                    // hooked up to the one it replaces.
                    ScheduleManagerInfo.Schedules = information.Schedules;
                    ScheduleManagerInfo.Schedules.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Schedules_CollectionChanged);

                    if (string.IsNullOrEmpty(information.CurrentSchedule))
                        CurrentSchedule = NoneLabel;
                    else if (!IsCurrentScheduleValid(information.CurrentSchedule))
                    {
                        // A stored name that is no longer valid is reset to none and written back.
                        // The setter does not save while loading, so the explicit save is needed.
                        CurrentSchedule = NoneLabel;
                        SaveToController();
                    }
                    else
                        CurrentSchedule = information.CurrentSchedule;

                    if (ItemChanged != null)
                        ItemChanged(this, EventArgs.Empty);
                }
                finally
                {
                    loadingData = false;
                }
            }

            /// <summary>
            /// Determines whether a schedule name exists.
            /// </summary>
            /// <param name="name">The name of the schedule.</param>
            /// <returns>True if it exists, false otherwise.</returns>
            public bool ScheduleNameExists(string name)
            {
                try
                {
                    if (ScheduleManagerInfo.Schedules.Count == 0)
                        return false;

                    // Single throws when no schedule matches and when more than one matches. Both
                    // cases end in the catch and return false, so duplicate names are reported as
                    // not existing.
                    this.ScheduleManagerInfo.Schedules.Single(s => s.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Locates the index of the schedule with name 'name' in the <see cref="ScheduleManagerInformation.Schedules"/> property.
            /// </summary>
            /// <param name="name">The name of the schedule to locate.</param>
            /// <returns>The index of the schedule, otherwise, -1 if not found.</returns>
            public int IndexOf(string name)
            {
                // The none label never maps to a schedule index.
                if (string.IsNullOrEmpty(name) || name.Equals(NoneLabel))
                {
                    return -1;
                }

                try
                {
                    // Returns the first match, ignoring case. Exceptions, including the one for no
                    // match, give -1.
                    return this.ScheduleManagerInfo.Schedules.IndexOf(this.ScheduleManagerInfo.Schedules.First(s => s.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
                }
                catch
                {
                    return -1;
                }
            }

            /// <summary>
            /// Removes all scheduled items containing a reference to the specified layout.
            /// Called before deleting any layout to avoid inconsistencies.
            /// </summary>
            /// <param name="layoutName">The name of the layout.</param>
            public void DeleteLayout(string layoutName)
            {
                foreach (BaseSchedule schedule in this.ScheduleManagerInfo.Schedules)
                {
                    schedule.RemoveAllLayouts(layoutName);
                }

                this.SaveToController();
            }

            /// <summary>
            /// Renames all folder items that execute a given layout to target a new layout.
            /// Called when a layout is to be renamed.
            /// </summary>
            /// <param name="oldName">The old name of the layout.</param>
            /// <param name="newName">The name the layout is to be renamed to.</param>
            public void RenameLayout(string oldName, string newName)
            {
                foreach (BaseSchedule schedule in this.ScheduleManagerInfo.Schedules)
                {
                    schedule.RenameAllLayouts(oldName, newName);
                }

                this.SaveToController();
            }
            #endregion

            /// <summary>
            /// Compiles a list of all schedule items in the device generically.
            /// </summary>
            /// <param name="scheduleItems"></param>
            public void GetScheduleItems(out List<BaseScheduleItem> scheduleItems)
            {
                scheduleItems = new List<BaseScheduleItem>();

                string itemsString;
                appliance.GetScheduleItems(out itemsString);

                // Splits the device listing on the word "Index", so each piece is one item record.
                // A command that contains "Index" would split one record into several.
                string[] items = itemsString.Split(new string[] { "Index" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in items)
                {
                    string command = Appliance.GetField(item, "Command");

                    string intervalString = Appliance.GetField(item, "Interval(Seconds)");
                    string dayString = Appliance.GetField(item, "Day(s) of the week");
                    string dayMonthString = Appliance.GetField(item, "Day(s) of the month");
                    string timeString = Appliance.GetField(item, "Time");
                    string dateString = Appliance.GetField(item, "Date");

                    // Surround command with double quotation marks.
                    command = command.Replace("\"", "\"\"");
                    command = command.Insert(0, "\"");
                    command = command.Insert(command.Length, "\"");

                    // Process the interval commands.
                    if (!string.IsNullOrEmpty(intervalString))
                    {
                        int interval;
                        if (int.TryParse(intervalString, out interval))
                        {
                            scheduleItems.Add(new IntervalScheduleItem(command, interval));
                            continue;
                        }
                        else
                        {
                            // The first record that cannot be parsed ends the whole scan. Items
                            // that come after it are not returned.
                            break;
                        }
                    }
                    // Process the occurrence commands.
                    else if (!string.IsNullOrEmpty(dateString))
                    {
                        DateTime occurrence;
                        // The expected date format is day/month/year, comma, 24-hour time, for
                        // example "31/12/2020,18:05".
                        if (!DateTime.TryParseExact(dateString, "dd/MM/yyyy,HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out occurrence))
                        {
                            break;
                        }

                        scheduleItems.Add(new DateScheduleItem(command, occurrence));
                    }
                    // Process the weekly or monthly commands.
                    else
                    {
                        DateTime time;
                        if (!DateTime.TryParseExact(timeString, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out time))
                        {
                            break;
                        }

                        // Weekly items.
                        if (!string.IsNullOrEmpty(dayString))
                        {
                            scheduleItems.Add(new WeeklyScheduleItem(command, dayString, time.TimeOfDay));
                        }
                        // Monthly items.
                        else if (!string.IsNullOrEmpty(dayMonthString))
                        {
                            uint dayOfMonth;
                            if (!uint.TryParse(dayMonthString, out dayOfMonth))
                            {
                                break;
                            }

                            scheduleItems.Add(new MonthlyScheduleItem(command, dayOfMonth, time));
                        }
                        // Unkown
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        #endregion

        #region VirtualSources

        /// <summary>
        /// Retrieves a virtual sources by name.
        /// </summary>
        /// <param name="virtualSourceName">Name of the virtual source.</param>
        /// <param name="virtualSource">The virtual source.</param>
        public void GetVirtualSource(string virtualSourceName, out VirtualSource virtualSource)
        {
            // Name matching here is exact and case-sensitive, unlike the schedule name lookups.
            int index = VirtualSources.Items.FindIndex(item => item.Name == virtualSourceName);
            if (index > -1)
            {
                // Returns a clone, so edits to it do not affect the stored list until
                // UpdateVirtualSource is called.
                virtualSource = (VirtualSource)this.VirtualSources.Items[index].Clone();
            }
            else
            {
                virtualSource = null;
            }
        }

        /// <summary>
        /// Updates a virtual source.
        /// </summary>
        /// <param name="virtualSource">The virtual source.</param>
        public void UpdateVirtualSource(VirtualSource virtualSource)
        {
            using (new NetworkActivity(this))
            {
                // Checked before Set, because afterwards the source always exists. Only a new name
                // raises the source-list change.
                bool isNew = !VirtualSources.Items.Exists(v => v.Name == virtualSource.Name);

                VirtualSources.Set(virtualSource);

                // Save to controller.
                SaveVirtualSources(VirtualSources);

                // A new tour enters the source cache through the same code that Init uses.
                if (isNew)
                {
                    GetAllSourcesSettings(ref sourceCache);
                    RaiseSourceListChanged(EventArgs.Empty);
                }

                foreach (string layoutName in Layouts)
                {
                    Appliance.Layout layout;
                    Appliance.GetLayout(layoutName, out layout);

                    // Get number of windows.
                    int numberOfWindows;
                    layout.GetNumberOfWindows(out numberOfWindows);

                    //Update the schedules for each window
                    for (int i = 0; i < numberOfWindows; i++)
                    {
                        string sourceTour;
                        // Only windows tagged with this virtual source's name are rebuilt. Other
                        // windows keep their schedule items.
                        if ((layout.GetWindowClientData(i, ClientName, SourceTouring, out sourceTour) == Appliance.ErrorCode.NO_ERROR) &&
                            (sourceTour == virtualSource.Name))
                        {
                            int virtualSourceIndex = VirtualSources.Items.FindIndex(item => item.Name == sourceTour);
                            if (virtualSourceIndex > -1)
                            {
                                uint interval = VirtualSources.Items[virtualSourceIndex].Interval;

                                // Delete all items to start.
                                layout.DeleteAllWindowScheduleItems(i);

                                // Re-add the interval scheduled items.
                                List<BaseScheduleItem> scheduleItems = new List<BaseScheduleItem>();
                                foreach (string source in VirtualSources.Items[virtualSourceIndex].Sources)
                                    scheduleItems.Add(new IntervalScheduleItem("\"SetWindow <l> <w> /S:\"\"" + source + "\"\"\"", (int)interval));

                                layout.AppendScheduleItem(i, scheduleItems);
                            }
                        }

                    }

                    UpdateAudioSchedules(layoutName);
                }
            }
        }

        /// <summary>
        /// Determines whether the specified source is virtual source.
        /// </summary>
        /// <param name="source">The specified source.</param>
        /// <returns>
        /// 	<c>true</c> if [is source virtual] [the specified source]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsSourceVirtual(string source)
        {
            return VirtualSources.Items.Exists(c => c.Name == source);
        }

        /// <summary>
        /// Gets the virtual sources.
        /// </summary>
        /// <param name="virtualSources">The virtual sources.</param>
        protected void GetVirtualSources(out VirtualSourceList virtualSources)
        {
            virtualSources = new VirtualSourceList();

            string virtualSourcesXml;
            // A missing or empty stored value yields an empty list instead of an error. Malformed
            // XML still throws here.
            if ((Appliance.GetControllerClientData(ClientName, VirtualSourcesName, out virtualSourcesXml) == Appliance.ErrorCode.NO_ERROR) && (virtualSourcesXml != string.Empty))
            {
                // Get the virtual sources
                XmlSerializer serializer = new XmlSerializer(virtualSources.GetType());
                using (TextReader reader = new StringReader(WebUtility.HtmlDecode(virtualSourcesXml)))
                {
                    virtualSources = (VirtualSourceList)serializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// Save the virtual sources.
        /// </summary>
        /// <param name="virtualSources">The virtual sources.</param>
        protected void SaveVirtualSources(VirtualSourceList virtualSources)
        {
            XmlSerializer serializer = new XmlSerializer(virtualSources.GetType());
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Encoding = new UnicodeEncoding(false, false);	// no BOM in a .NET string
            writerSettings.Indent = false;
            writerSettings.OmitXmlDeclaration = false;

            // Serialize the XML to a string
            StringWriter textWriter = new StringWriter();
            using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, writerSettings))
            {
                serializer.Serialize(xmlWriter, virtualSources);
            }

            Appliance.SetControllerClientData(ClientName, VirtualSourcesName, WebUtility.HtmlEncode(textWriter.ToString()));
        }
        #endregion
    }

}
