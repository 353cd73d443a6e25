namespace NetworkAPI
{
    using System;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

    // ApplianceController sets up network communications in the background, allowing the UI
    // to be responsive while the controller sets or gets properties.
    public partial class ApplianceControllerInstance
    {
        // Password requested event

        /// <summary>
        /// Indicates that the application should All Off and Logout,
        /// and Login the appliance with this new password.
        /// PasswordRequested event happens (along with ApplianceLoginError event) when
        /// the provided password is not valid for this appliance.
        /// </summary>
        public event EventHandler<PasswordRequestedEventArgs> PasswordRequested;


        // Network activity event declarations

        /// <summary>
        /// The controller has started to generate network messages that it hopes to send.
        /// </summary>
        public event EventHandler BeginNetworkActivity;

        /// <summary>
        /// The controller is going to try and establish a TCP connection with the appliance.
        /// </summary>
        public event EventHandler BeginNetworkConnection;

        /// <summary>
        /// The controller has finished trying to connect to the appliance.
        /// </summary>
        public event EventHandler EndNetworkConnection;

        /// <summary>
        /// The controller will stop trying to send and receive network messages.
        /// There are potentially events queued for the application to process.
        /// </summary>
        public event EventHandler EndNetworkActivity;

        /// <summary>
        /// The layout being shown has changed and should be redisplayed.
        /// </summary>
        public event EventHandler LayoutChanged;

        /// <summary>
        /// The controller is going to switch to a new layout.
        /// </summary>
        public event EventHandler<LayoutSelectionChangedEventArgs> LayoutSelectionChanged;

        /// <summary>
        /// The user changed the current layout.
        /// </summary>
        public event EventHandler ActiveLayoutChanged;

        /// <summary>
        /// These events are currently for appliance-level changes only.
        /// No window, encoder, source or other object properties are monitored.
        /// </summary>
        // Appliance list properties
        public event EventHandler LayoutListChanged;

        public event EventHandler SourceListChanged;

        public event EventHandler RtspServerListChanged;

        public event EventHandler StreamingServerListChanged;

        public event EventHandler EncoderListChanged;

        public event EventHandler AudioEncoderListChanged;

        public event EventHandler RecordingListChanged;

        public event EventHandler WindowAudioChanged;

        public event EventHandler AudioTrackListChanged;

        public event EventHandler AudioOutputListChanged;

        public event EventHandler ScreenResolutionChanged;

        public event EventHandler ScreenLayoutChanged;

        public event EventHandler EmptyLayoutList;

        public event EventHandler<DeleteAllRequestEventArgs> DeleteAllRequested;

        /// <summary>
        /// Special handling is required to relocate an MC client window to another MC server
        /// </summary>
        public virtual event EventHandler<RelocateWindowRequestedEventArgs> RelocateWindowRequested;

        /// <summary>
        /// Indicates that a window was added while the Stream Director was open. If new wins are
        /// added while the SD isn't open, the SD will pick them up next time it's opened.
        /// </summary>
        public event EventHandler WindowAdded;

        /// <summary>
        /// Indicates that whatever was streaming on the appliance was stopped via talking
        /// directly to the appliance rather than through the Server View ctrl.
        /// </summary>
        public event EventHandler Stopped;

        /// <summary>
        /// This event is raised when switching from Clone to Standalone mode when no displays have
        /// video inputs. It is used to notify the user that there is no video enabled try again.
        /// </summary>
        public event EventHandler NoOutputDetected;

        public event EventHandler AudioTrackMapChanged;
        public event EventHandler DistributedWallDoesNotExist;
        public event EventHandler WindowsDefinitionsChanged;
        public event EventHandler PopupExtendedSourceInformation;
        public event EventHandler RegionChanged;
        public event EventHandler ApplianceStopped;

        #region Member data

        public string LayoutName
        {
            get
            {
                return layoutName;
            }

            set
            {
                var previousLayout = layoutName;

                // The change test ignores case, so switching between names that differ only in
                // case does nothing.
                if (layoutName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }

                // A name not in the layout list falls back to NoLayout and returns without
                // queueing any work, so no LayoutSelectionChanged is raised for it.
                if (-1 == Array.FindIndex(layouts, (s) => { return s.Equals(value, StringComparison.OrdinalIgnoreCase); }))
                {
                    // for example if an ethernet window was changed to DVI, it dropped the layout that was active
                    // while it was selected.
                    layoutName = NoLayout;
                    return;
                }

                layoutName = value;

                // The list and the new name are committed before the queued work runs, so readers
                // see the new LayoutName at once while the window list and layout data are still
                // being rebuilt under lockObject.
                ThreadPool.QueueUserWorkItem(
                    (param) =>
                    {
                        lock (lockObject)
                        {
                            // Windows are cleared before LayoutSelectionChanged fires so handlers
                            // never see windows from the previous layout; the event carries the
                            // name being left, not the new one.
                            windows.Clear();
                            
                            if (LayoutSelectionChanged != null)
                            {
                                LayoutSelectionChanged(this, new LayoutSelectionChangedEventArgs(previousLayout));
                            }
                            UpdateLayout();
                        }
                    }
                );
            }
        }

        public string ActiveLayoutName
        {
            get
            {
                return activeLayoutName;
            }

            set
            {
                if (activeLayoutName == value)
                {
                    return;
                }

                // An empty string and NoLayout are accepted even though neither is in the layout
                // list; any other unknown name is silently ignored.
                if (value.Length > 0
                 && !value.Equals(NoLayout)
                 && (-1 == Array.FindIndex(layouts, (s) => { return s.Equals(value, StringComparison.OrdinalIgnoreCase); }))
                )
                {
                    return;
                }

                if (appliance == null)
                {
                    throw new InvalidOperationException("Setting the current layout with no active appliance");
                }

                var previousLayout = activeLayoutName;
                // The field changes before the appliance confirms the switch, so a later setter
                // call compares against this prospective value.
                activeLayoutName = value;

                // This work should be done on a thread. The activeLayoutName is set to the prospective new value,
                // but any work depending on that value is redundant until this finishes the operation.
                ThreadPool.QueueUserWorkItem (
                    (param) =>
                    {
                        string newLayoutName;
                        lock (lockObject)
                        {
                            using (new NetworkActivity(this))
                            {
                                if (value == NoLayout)
                                {
                                    // Apply a tempoary layout to mimic "no layout"
                                    newLayoutName = GetNewLayoutName ("TEMP");
                                    // The appliance has no "no layout" command, so a uniquely
                                    // named empty layout is created, applied and then deleted,
                                    // leaving nothing active; the list is refetched because create
                                    // and delete both changed it.
                                    appliance.CreateLayout (newLayoutName);
                                    appliance.ApplyLayout (newLayoutName);
                                    appliance.DeleteLayout (newLayoutName);
                                    appliance.GetLayouts (out layouts);
                                }
                                else
                                {
                                    appliance.ApplyLayout (value);
                                }
                                if (ActiveLayoutChanged != null)
                                {
                                    ActiveLayoutChanged (this, new EventArgs());
                                }

                                // If the previous layout being edited is this one, update the display.
                                if (LayoutChanged != null)
                                {
                                    // If the user messes with the layout directly,
                                    // we need to update the controller's idea of what they made.
                                    // Sigh, update everything:
                                    if (previousLayout == LayoutName || value == layoutName)
                                    {
                                        LayoutChanged (this, new EventArgs());
                                    }
                                }
                            }
                        }
                    }
                );            
            }
        }

        // This string is a window layout name that is not likely to be confused
        // with an actual layout on any appliance but not so obscure that customers
        // won't know what it means when they see it.
        public string NoLayout { get; set; }

        public string[] Layouts
        {
            get
            {
                // A null list is replaced by an empty array, so callers can always take Length and
                // search it.
                if (layouts == null)
                {
                    // During testing this exception was thrown moving from one
                    // untitled layout to another. Simply avoiding the exception.
                    layouts = new string[0];
                }

                return layouts;
            }
        }

        // Not a public property because it is related to previously running program state, and so only valid in setup thread
        // But protected because classes derived from MediaConductor need to have access for copying window properties
        protected Appliance.Layout Layout
        {
            get
            {
                return layout;
            }
        }
        #endregion

        public bool IsLayoutAlreadyExist(string name)
        {
            return -1 != Array.FindIndex(Layouts, (layout) => { return layout.Equals(name, StringComparison.CurrentCultureIgnoreCase); });
        }

        public string GetNewLayoutName(string baseName)
        {
            // A trailing " (n)" suffix is stripped first, so "Main (2)" yields "Main", then "Main
            // (1)", "Main (2)" and so on rather than "Main (2) (1)".
            Regex regEx = new Regex(@" \(\d+\)$");
            string name = regEx.Replace(baseName, string.Empty);
            StringBuilder sb = new StringBuilder();
            int i = 0;
            do
            {
                sb.Clear();
                sb.Append(name);
                // The bare name is tried first; numbering starts at 1 only when it is taken.
                if (i > 0)
                {
                    sb.Append(" (" + i.ToString() + ")");
                }
                i++;
            }
            while (LayoutExist(sb.ToString()));

            return sb.ToString();
        }

        public virtual void CopyLayout(string originalName, string newName)
        {
            using (new NetworkActivity(this))
            {
                Appliance.Layout layout;

                appliance.GetLayout(originalName, out layout);
                if (layout != null)
                {
                    layout.Copy(newName);
                }

                appliance.GetLayouts(out layouts);
                if (LayoutListChanged != null)
                {
                    LayoutListChanged(this, new EventArgs());
                }

                // Audio tracks are copied by this controller only when the appliance reports it
                // lacks multi-output audio track support.
                if (Capabilities.IsSupported(Appliance.Capability.AudioTracks_Multiple_Outputs) == TriState.False)
                {
                    this.CopyLayoutAudioTracks(originalName, newName);
                }
            }
        }

        public void CreateLayout(string layoutName)
        {
            using (new NetworkActivity(this))
            {
                appliance.CreateLayout(layoutName);

                appliance.GetLayouts(out layouts);
            }
            // Raised after the NetworkActivity scope closes, unlike in CopyLayout where it fires
            // inside it.
            if (LayoutListChanged != null)
            {
                LayoutListChanged(this, new EventArgs());
            }
        }

        public void UpdateAudioSchedules(string layoutName)
        {
        }

        public void UpdateWindowAudioSchedules(string layoutName, int windowIndex)
        {
        }

        public virtual void DeleteLayout(string layoutName)
        {
            // If the layout we're deleting is the layout we're acting on or the layout
            // that's active on the appliance, use the "NO LAYOUT" selection instead.  The
            // update routines will set the appropriate layout once we refresh our layout
            // list.

            if (LayoutName.Equals(layoutName, StringComparison.CurrentCultureIgnoreCase))
            {
                LayoutName = NoLayout;
            }

            if (ActiveLayoutName.Equals(layoutName, StringComparison.CurrentCultureIgnoreCase))
            {
                // This queues the temporary-layout work on the thread pool under lockObject; the
                // deletion below takes the same lock, so the two never rewrite the layout list at once.
                ActiveLayoutName = NoLayout;
            }

            lock (lockObject)
            using (new NetworkActivity(this))
            {
                //We need to get layout indexes, delete audio tracks associated to windows of this layout
                int windowsCount;
                Appliance.Layout appLayout;

                // Audio tracks are found through the layout's windows, so they must be deleted
                // before the layout itself, or their names could no longer be looked up.
                this.Appliance.GetLayout(layoutName, out appLayout);
                appLayout.GetNumberOfWindows(out windowsCount);
                for(int windowIndex=0; windowIndex < windowsCount; windowIndex++)
                {
                    string audioTrackName = GetWindowClientAudioTrackName(windowIndex, appLayout);
                    Appliance.AudioTrackSettings audioTrackSettings;
                    GetAudioTrackSettings(audioTrackName, out audioTrackSettings);
                    // Only tracks whose names carry MCAudioTrackNamePrefix are deleted; other
                    // tracks used by these windows are kept.
                    if (audioTrackSettings.AudioTrackName.StartsWith(MCAudioTrackNamePrefix))
                    {
                        DeleteAudioTrack(audioTrackSettings.AudioTrackName);
                    }
                }

                appliance.DeleteLayout(layoutName);

                appliance.GetLayouts(out layouts);
            }

            // EmptyLayoutList fires before LayoutListChanged so the interface can react to having
            // no layouts before it redraws the list.
            if (layouts == null || Layouts.Length == 0)
            {
                if (EmptyLayoutList != null)
                {
                    EmptyLayoutList(this, new EventArgs());
                }
            }

            if (LayoutListChanged != null)
            {
                LayoutListChanged(this, new EventArgs());
            }


            // After deletion, a view left on nothing moves to the active layout if there is one,
            // otherwise to the first remaining layout, otherwise stays on NoLayout.
            if (LayoutName == String.Empty || LayoutName.Equals(NoLayout, StringComparison.InvariantCultureIgnoreCase))
            {
                // If the name we're on now isn't a layout at all, OR
                // we were showing some layout that is not the appliances current layout,
                // as long as there are any layouts
                if (ActiveLayoutName != NoLayout)
                {
                    // This writes through the setter, so the layout is reloaded on a worker
                    // thread.
                    LayoutName = activeLayoutName;
                }
                else if (layouts != null && layouts.Length != 0)
                {
                    LayoutName = layouts[0];
                }
                else
                {
                    // No layout is active
                    LayoutName = NoLayout;
                }
            }
        }

        public virtual void RenameLayout(string originalName, string newName)
        {
            using (new NetworkActivity(this))
            {
                Appliance.Layout layout;

                appliance.GetLayout(originalName, out layout);
                if (layout != null)
                {
                    layout.Rename(newName);
                }

                appliance.GetLayouts(out layouts);

                // The layout list is refreshed first, so the setter's membership check can find
                // the new name.
                if (LayoutName.Equals(originalName, StringComparison.InvariantCultureIgnoreCase))
                {
                    LayoutName = newName;
                }

                // The field is set directly, not through ActiveLayoutName, because renaming does
                // not change what the appliance shows, so nothing needs to be reapplied; this
                // comparison is case-sensitive, unlike the one above.
                if (originalName.Equals(activeLayoutName))
                {
                    activeLayoutName = newName;
                }

                if (LayoutListChanged != null)
                {
                    LayoutListChanged(this, new EventArgs());
                }
            }
        }

        public void ClearLayout()
        {
            // The first window is removed repeatedly because each deletion shifts the remaining
            // windows down; this relies on DeleteWindow lowering WindowsCount every time.
            while (WindowsCount != 0)
            {
                DeleteWindow(0);
            }
        }
    }
}
