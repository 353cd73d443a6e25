/*
 * Manages the windows of one appliance layout: assigning sources, moving and resizing with overlap
 * checks and snapping, a full-width marquee text banner, and changing stacking order. The local
 * `windows` list mirrors the device `layout`, so most methods first update the local entry, then
 * send the same change to `layout`, then raise `OnLayoutChanged`. `MarqueeIndex` and `marqueedata`
 * are shared state that deleting, adding or reordering windows must keep valid, and adding a
 * window always brings the marquee back to the front. Dragging and scaling go through
 * `ComputeAdjustedScale` and `ComputeAdjustedOffset`, which pass one running closest-distance
 * record through the snap helpers so the single nearest snap point wins.
 */
using Matrox.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace NetworkAPI
{
   public partial class ApplianceControllerInstance
   {
      #region ApplianceControllerInstance PUBLIC Methods

      #region Window
      /// <summary>
      /// Set window source or layout 
      /// </summary>
      /// <param name="windowIndex">Window index (zero based)</param>
      /// <param name="source">New source name or none, empty, display color bar, display black field.</param>
      public virtual void SetSource(int windowIndex, string source)
      {
         // The device calls run inside a `NetworkActivity` scope tied to this instance; `using`
         // ends the scope when the block exits, including on an exception.
         using (new NetworkActivity(this))
         {
            // `IndexOf` gives -1 for a name not in `Sources`, such as `NoSource`; that skips both
            // the touring branch and the audio settings refresh below.
            int sourceIndex = System.Array.IndexOf(Sources, source);
            if (sourceIndex > -1 && SourcesSettings[sourceIndex].Type == Appliance.SourceSettings.SourceType.SourceTouring)
            {
               // The window is tagged with the touring name, and its old schedule is cleared so
               // the new sequence replaces it instead of being appended to it.
               layout.SetWindowClientData(windowIndex, ClientName, SourceTouring, source, false);
               layout.DeleteAllWindowScheduleItems(windowIndex);

               // If no virtual source has this name, the window is still tagged and its schedule
               // cleared, but no schedule items are added.
               int virtualSourceIdx = VirtualSources.Items.FindIndex(item => item.Name == source);
               if (virtualSourceIdx > -1)
               {
                  var interval = VirtualSources.Items[virtualSourceIdx].Interval;
                  List<BaseScheduleItem> sourceTouringActions = new List<BaseScheduleItem>();
                  foreach (string sourceName in VirtualSources.Items[virtualSourceIdx].Sources)
                  {
                     // Each member source becomes one interval item carrying a SetWindow command
                     // with that source name in quotes; items keep the order of the virtual
                     // source's list and all share its interval.
                     sourceTouringActions.Add(new IntervalScheduleItem(@"""SetWindow <l> <w> /S:""""" + sourceName + @"""""""", (int)interval));
                  }

                  //Add window schedule 
                  layout.AppendScheduleItem(windowIndex, sourceTouringActions);

                  // Update source touring schedule items set &<n>s flag (for audible sequencing).
                  UpdateWindowAudioSchedules(layout.Name, windowIndex);
               }

               // The touring name is stored as the window's source even though the device window
               // gets no source directly; the schedule drives what is shown.
               Windows[windowIndex].Source = source;
               OnLayoutChanged();

               // The scheduler is restarted only when this layout is the one on screen, stopping
               // before starting, so the new schedule takes effect right away.
               if (IsCurrent) // update realtime display
               {
                  // stop/start scheduler to take effect on screen. 
                  this.appliance.StopScheduler();
                  this.appliance.StartScheduler();
               }
            }
            else // simple source
            {
               // Clearing the tag to an empty string marks the window as no longer touring. The
               // layout-wide schedule items are also deleted, not just this window's.
               layout.SetWindowClientData(windowIndex, ClientName, SourceTouring, string.Empty, false);
               layout.DeleteAllWindowScheduleItems(windowIndex);
               layout.DeleteAllScheduleItems();

               windows[windowIndex].Source = source;
               // `NoSource` is sent to the device as an empty source name.
               if (source == NoSource)
               {
                  layout.SetWindow(windowIndex, string.Empty);
               }
               else
               {
                  layout.SetWindow(windowIndex, source);
               }
            }

            // Only input and IP sources reach this step, and only when the appliance supports
            // multiple audio track outputs.
            if (sourceIndex > -1 && (SourcesSettings[sourceIndex].Type == Appliance.SourceSettings.SourceType.IPSource
               || SourcesSettings[sourceIndex].Type == Appliance.SourceSettings.SourceType.Input))
            {
               if (Capabilities.IsSupported(Appliance.Capability.AudioTracks_Multiple_Outputs) == Appliance.CommandStatus.OK)
               {
                  // give it a chance to catch up.
                  System.Threading.Thread.Sleep(800);

                  Appliance.SourceSettings sourceSettings;
                  appliance.GetSettings(source, out sourceSettings);
                  // The fresh settings overwrite any cached entry for this source name.
                  sourceCache[source] = sourceSettings;
               }
            }
         }
         // Raised after the network scope closes; on the touring path this is the second raise,
         // after the one above.
         OnLayoutChanged();
      }

      /// <summary>
      /// Check if the selected input/source is currently streaming via any windows 
      /// </summary>
      /// <param name="source">Input/Source name</param>
      /// <returns> if current source is currently streaming via any window</returns>
      public bool IsSourceStreaming(string source)
      {
         List<Appliance.StreamingWindow> windows;
         Appliance.Layout layout;
         // Asks the appliance for the active layout's windows instead of using the local list, so
         // the answer reflects the device.
         appliance.GetLayoutAndWindows(activeLayoutName, out layout, out windows);
         foreach (var window in windows)
         {
            // Exact, case-sensitive match; the first matching window returns true.
            if (window.Source.Equals(source))
            {
               return true;
            }
         }
         return false;
      }

      public bool IsSourceAudioSupported(string sourceName)
      {
         Appliance.SourceSettings sourceSettings;
         GetSourceSettings(sourceName, out sourceSettings);
         // Audio counts as supported only for input and IP sources; every other type, including
         // touring, returns false.
         return (sourceSettings.Type == Appliance.SourceSettings.SourceType.Input || sourceSettings.Type == Appliance.SourceSettings.SourceType.IPSource);
      }

      public bool SetPosition(int windowIndex, Rectangle position)
      {
         // Defaults to no overlap allowed and no change in stacking.
         return SetPosition(windowIndex, position, false, false);
      }

      public virtual bool SetPosition(int windowIndex, Rectangle position, bool allowOverlap)
      {
         return SetPosition(windowIndex, position, allowOverlap, false);
      }

      public bool SetPosition(int windowIndex, Rectangle position, bool allowOverlap, bool bringToFront)
      {
         // `EnforceNoOverlapp` may change both the index and the rectangle through `ref`, and the
         // code below uses those adjusted values. When it returns false, nothing is changed and no
         // event is raised.
         bool positionAccepted = EnforceNoOverlapp(allowOverlap, ref windowIndex, ref position);

         if (positionAccepted)
         {
            using (new NetworkActivity(this))
            {
               // The local copy is updated before the device so both agree once the call returns.
               windows[windowIndex].Position = position;
               layout.SetWindow(windowIndex, position);

               if (bringToFront)
               {
                  BringToFront(windowIndex);
               }
            }

            // Update font size if Marquee
            if (windowIndex == MarqueeIndex && MarqueeFontSizeRequired != null)
            {
               UpdateMarqueeFontSize(position.Height);
            }
            OnLayoutChanged();
         }
         return positionAccepted;
      }

      /// <summary>
      /// Add a new window with no source
      /// </summary>
      public void AddWindow()
      {
         // Returns at once; the window is created later on a thread-pool thread and shows up
         // through the `LayoutChanged` and `WindowAdded` events raised in `AddWindowInternal`.
         ThreadPool.QueueUserWorkItem((param) =>
         {
            using (new NetworkActivity(this))
            {
               var source = GetNextUnusedSource();

               var position = GetNewWindowPositionBasedOnOutputs();
               AddWindowInternal(source, position);
            }
         });
      }

      public void AddWindow(string source, Rectangle position, bool adjustForSource, bool allowOverlap)
      {
         // InvalidWindowIndex stands for a window that does not exist yet when checking for overlap.
         int windowIndex = InvalidWindowIndex;
         // The overlap check runs on the caller's thread before queuing and may move `position`; a
         // rejected position adds no window at all.
         bool positionAccepted = EnforceNoOverlapp(allowOverlap, ref windowIndex, ref position);
         if (positionAccepted)
         {
            ThreadPool.QueueUserWorkItem((param) =>
            {
               using (new NetworkActivity(this))
               {
                  windowIndex = AddWindowInternal(source, position);

                  Appliance.SourceSettings ss;
                  GetSourceSettings(source, out ss);
                  if (adjustForSource && ss.Width != 0 && ss.Height != 0)
                  {
                     // The window is shrunk to the source's aspect ratio and centered in the
                     // requested area. For example, 1920x1080 with a 1280x1024 source gives width
                     // min(1920, 1080*1280/1024=1350)=1350 and height min(1080,
                     // 1920*1024/1280=1536)=1080, so left moves by (1920-1350)/2=285. All of this
                     // is integer arithmetic.
                     var width = Math.Min(position.Width, position.Height * ss.Width / ss.Height);
                     var height = Math.Min(position.Height, position.Width * ss.Height / ss.Width);
                     var adjustedPosition = new Rectangle(position.Left + (position.Width - width) / 2, position.Top + (position.Height - height) / 2, width, height);
                     // Uses the no-overlap overload, so the shrunken rectangle can still be
                     // refused, leaving the window at its first position.
                     SetPosition(windowIndex, adjustedPosition);
                  }
               }
            });
         }
      }

      public virtual Rectangle GetNewWindowPositionBasedOnOutputs()
      {
         var rectangle = GetFreeLocation();
         // Repeats until a free spot exists, asking `MakeRoom` on every pass to rearrange all
         // windows except the marquee.
         while(rectangle.IsEmpty)
         {
            List<int> indices = new List<int>(WindowsCount);
            for (int i = 0; i < WindowsCount; i++)
            {
               if (i != MarqueeIndex)
                  indices.Add(i);
            }
            MakeRoom(indices);

            rectangle = GetFreeLocation();
         }
         return rectangle;
      }

      /// <summary>
      /// Delete a window
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      public virtual void DeleteWindow(int windowIndex)
      {
         // The lock covers both the device delete and the local removal so other code locking
         // `Windows` never sees them out of step.
         lock (Windows)
         {
            layout.DeleteWindow(windowIndex);
            // Removing shifts the index of every later window down by one, which is why
            // `MarqueeIndex` is looked up again below.
            windows.RemoveAt(windowIndex);
            if (windowIndex == MarqueeIndex)
            {
               // Deleting the marquee itself clears its index and resets the cached banner text.
               MarqueeIndex = InvalidWindowIndex;
               marqueedata = new Appliance.TextOverlay();
            }
            else
            {
               MarqueeIndex = GetMarqueeWindowIndex();
            }
         }

         // `LayoutChanged` is raised on a thread-pool thread, so the delete returns before
         // subscribers run.
         ThreadPool.QueueUserWorkItem((param) =>
         {
            using (new NetworkActivity(this))
            {
               LayoutChanged(this, new EventArgs());
            }
         });
      }

      public bool GetMarquee(out Appliance.TextOverlay marqueedata)
      {
         // The cached text is assigned before the check, so callers receive it even when the
         // method returns false.
         marqueedata = this.marqueedata;
         // InvalidWindowIndex means no marquee exists. The cached text is still returned in that case.
         if (MarqueeIndex == InvalidWindowIndex || MarqueeIndex > Windows.Count())
         {
            return false;
         }
         return true;
      }

      public bool GetMarquee(out Appliance.TextOverlay marqueedata, out int marqueeHeight, out MarqueeLocation location, out bool transparency)
      {
         marqueedata = this.marqueedata;

         // These defaults (height 0, top, opaque) are what callers get when there is no marquee.
         marqueeHeight = 0;
         location = MarqueeLocation.Top;
         transparency = false;
         if (MarqueeIndex == InvalidWindowIndex || MarqueeIndex > Windows.Count())
         {
            return false;
         }
         Rectangle marqueeBounds = GetWindowPosition(MarqueeIndex);
         // Top edge at 0 means Top, and bottom edge on the wall's height means Bottom. A marquee
         // as tall as the wall matches both and reports Top, because that check comes first.
         if (marqueeBounds.Top == 0)
         {
            location = MarqueeLocation.Top;
         }
         else if (marqueeBounds.Bottom == TotalSize.Height)
         {
            location = MarqueeLocation.Bottom;
         }
         else
         {
            location = MarqueeLocation.Middle;
         }
         marqueeHeight = GetWindowPosition(MarqueeIndex).Height;

         Appliance.BlendingType type;
         string backgroundColor;
         string overlayColor;
         int overlayPercentage;
         Layout.GetWindowBlending(MarqueeIndex, out type, out backgroundColor, out overlayColor, out overlayPercentage);
         // Only source color-key blending counts as transparent; the color and percentage outputs
         // are not used.
         transparency = (type == Appliance.BlendingType.SrcColorKey);

         return true;
      }

      public void DeleteMarquee()
      {
         // Does nothing when there is no marquee; otherwise `DeleteWindow` clears the index and
         // the cached text.
         if (MarqueeIndex != InvalidWindowIndex)
         {
            DeleteWindow(MarqueeIndex);
         }
      }

      public void SetMarquee(Appliance.TextOverlay marqueedata, int marqueeHeight, MarqueeLocation location, bool isTransparent)
      {
         // The text is stored first so `GetMarquee` returns it even before the window exists.
         this.marqueedata = marqueedata;

         int windowCount;
         Layout.GetNumberOfWindows(out windowCount);

         Rectangle marqueePosition;
         // The banner always spans the full wall width. On a 3840x2160 wall with height 200, Top
         // is y=0, Middle is y=(2160-200)/2=980 and Bottom is y=1960. Any location other than Top
         // or Middle falls to the bottom.
         switch (location)
         {
            case MarqueeLocation.Top:
               marqueePosition = new Rectangle(0, 0, TotalSize.Width, marqueeHeight);
               break;
            case MarqueeLocation.Middle:
               marqueePosition = new Rectangle(0, (TotalSize.Height - marqueeHeight) / 2, TotalSize.Width, marqueeHeight);
               break;
            default:
               marqueePosition = new Rectangle(0, TotalSize.Height - marqueeHeight, TotalSize.Width, marqueeHeight);
               break;
         }

         // Opaque banners use solid blending with a black overlay color; a transparent one
         // switches to source color-key blending with the same colors.
         var type = Appliance.BlendingType.Solid;

         //in order to match with textWriter rendering, solid marquee type uses textOverlay backgroundColor and overlay blending black color.
         string fullScreenBackgroundColor = marqueedata.BackgroundColor;
         string fullScreenOverlayColor = Color.Black.ToBGRString();

         //translucent banner uses src color key blending.
         if (isTransparent)
         {
            type = Appliance.BlendingType.SrcColorKey;
         }

         int newIndex;
         // A first marquee is added with no source and tagged with `MarqueeName` in its client
         // data, and its device window is appended to the local list.
         if (MarqueeIndex == InvalidWindowIndex)
         {
            Layout.AddWindow(marqueePosition, string.Empty, out newIndex);
            Layout.SetWindowClientData(newIndex, ClientName, MarqueeName, "true", false);

            Appliance.StreamingWindow sw;
            Layout.GetWindow(newIndex, out sw);
            WindowList.Add(sw);

            MarqueeIndex = newIndex;
         }
         else
         {
            // An existing marquee is moved with overlap allowed and brought to the front, so the
            // new banner position is never refused.
            SetPosition(MarqueeIndex, marqueePosition, true, true);
         }

         // Colors and blending are sent on every call, with full opacity (255), whether the window
         // is new or reused.
         Layout.SetWindowBackgroundColor(MarqueeIndex, fullScreenBackgroundColor);
         Layout.SetWindowBlending(MarqueeIndex, type, fullScreenBackgroundColor, fullScreenOverlayColor, 255);

         UpdateMarqueeFontSize(marqueePosition.Height);

         OnLayoutChanged();
      }
      #endregion

      /// <summary>
      /// Computes adjusted translation of a window and outputs it. 
      /// If translation position - window position goes beyond MaxDistance an adjusted translation is computed
      /// </summary>
      /// <param name="windowIndex"></param>
      /// <param name="translation"></param>
      public virtual void ComputeAdjustedOffset(int windowIndex, ref Point translation, PointF scale)
      {
         // The marquee only moves vertically and lands in one of three spots, chosen from where
         // its top edge would go. On a 2160-high wall the cut-offs are 720 and 1440: a top at 500
         // snaps to the top, 1500 snaps to the bottom, and 1000 snaps to the center.
         if (windowIndex == MarqueeIndex)
         {
            Rectangle marqueePosition = GetWindowPosition(windowIndex);
            int adjustedTopBottom = marqueePosition.Top + translation.Y;
            if (adjustedTopBottom <= TotalSize.Height / 3)
            {
               translation = new Point(0, -marqueePosition.Top);
            }
            else if (adjustedTopBottom >= TotalSize.Height * 2 / 3)
            {
               translation = new Point(0, TotalSize.Height - marqueePosition.Bottom);
            }
            else
            {
               translation = new Point(0, (TotalSize.Height / 2 - marqueePosition.GetCenter().Y));
            }
         }
         else
         {
            // Starting at `int.MaxValue` lets the first snap candidate always become the current
            // nearest.
            int closestDistance = int.MaxValue;
            Point closestSnapPoint = new Point();
            Point closestTargetSnapPoint = new Point();

            Rectangle position = windows[windowIndex].Position;
            // The candidate rectangle is the window moved by the translation and resized by the
            // scale, kept inside the wall before any snap points are measured.
            Rectangle translatedPosition = position;
            translatedPosition.Offset(translation);
            translatedPosition.Width = Convert.ToInt32(translatedPosition.Width * scale.X);
            translatedPosition.Height = Convert.ToInt32(translatedPosition.Height * scale.Y);
            KeepInBounds(ref translatedPosition);

            if (!SuspendSnapping)
            {
               // Distances compared against this are squared, so this means a snap point within
               // SnapThreshold units.
               int threshold = SnapThreshold * SnapThreshold;

               // Window and center points are tried first, then output corners. All helpers update
               // the same closest-distance record, so the nearest point overall wins, whatever its
               // kind.
               SnapSizeToPoints(threshold, windowIndex, ref translatedPosition, ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);

               SnapToRectangles(threshold, ref translatedPosition, ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);

               if (closestDistance < threshold)
               {
                  // The rectangle moves by the gap between the matched point on the window and its
                  // target point, so those two points end up on top of each other.
                  translatedPosition.Offset(closestTargetSnapPoint.X - closestSnapPoint.X, closestTargetSnapPoint.Y - closestSnapPoint.Y);
               }
            }

            // Clamped again because the snap shift can push the rectangle off the wall.
            KeepInBounds(ref translatedPosition);
            // Only the move is returned, measured from the original top-left; the scaled size
            // itself is not passed back.
            translation = new Point(translatedPosition.Left - position.Left, translatedPosition.Top - position.Top);
         }
      }

      /// <summary>
      /// Computes adjusted scaling offset for a window and window position given user scaling factor
      /// Also performs adjusting translation of window
      /// </summary>
      /// <param name="windowIndex">window to be adjusted</param>
      /// <param name="scale">scaling factor</param>
      /// <param name="adjustedScale">adjusted scale outputed</param>
      /// <param name="adjustedOffset">adjusted offset position outputted</param>
      public void ComputeAdjustedScale(int windowIndex, PointF scale, out PointF adjustedScale, out Point adjustedOffset)
      {
         Rectangle position = GetWindowPosition(windowIndex);
         Rectangle scaledRectangle = position;
         scaledRectangle.Width = Convert.ToInt32(scaledRectangle.Width * scale.X);
         scaledRectangle.Height = Convert.ToInt32(scaledRectangle.Height * scale.Y);
         // The starting candidate is the current size, with the height change the user's scale
         // asks for as its distance, so a candidate size must beat that change to be chosen.
         int closestHeightDistance = Math.Abs(position.Height - scaledRectangle.Height);
         Size closestSize = position.Size;

         // One tile is a screen minus the average overlap between neighboring screens.
         int controllerHorizTileSize = ScreenResolution.Width - averageColumnOverlap;
         int controllerVertTileSize = ScreenResolution.Height - averageRowOverlap;
         // When the scaled window is smaller than one screen in either dimension, the candidates
         // are a quarter, a half, and one whole tile.
         if (scaledRectangle.Height < ScreenResolution.Height || scaledRectangle.Width < ScreenResolution.Width)
         {
            UseSizeIfNearest(scaledRectangle.Size, new Size(controllerHorizTileSize / 4, controllerVertTileSize / 4), ref closestHeightDistance, ref closestSize);
            UseSizeIfNearest(scaledRectangle.Size, new Size(controllerHorizTileSize / 2, controllerVertTileSize / 2), ref closestHeightDistance, ref closestSize);
            UseSizeIfNearest(scaledRectangle.Size, new Size(controllerHorizTileSize, controllerVertTileSize), ref closestHeightDistance, ref closestSize);
         }
         else
         {
            // The ray going through the center has other rectangles and a thin sliver of overlap. We compute the multiplier that results in nearest whole tiles that could fit.
            int tileMultiplierForMediaHorizSize = Math.Min(scaledRectangle.Width / controllerHorizTileSize, scaledRectangle.Height / controllerVertTileSize);
            // Size of n whole tiles plus the n-1 gaps between them, with n taken from the tighter
            // axis. With a 1900x1060 tile, a 20-pixel gap and a scaled size of 4000x2200,
            // n=min(2,2)=2, giving (1920*2-20)x(1080*2-20) = 3820x2140.
            Size multipliedMediaSize = new Size((controllerHorizTileSize + averageColumnGap) * tileMultiplierForMediaHorizSize - averageColumnGap, (controllerVertTileSize + averageRowGap) * tileMultiplierForMediaHorizSize - averageRowGap);

            // Stretch (AKA, Fit) tiling mode
            UseSizeIfNearest(scaledRectangle.Size, multipliedMediaSize, ref closestHeightDistance, ref closestSize);

            // The next size up (n+1 tiles) is also tried; in the example that is 5740x3220, which
            // the wall clamp below may cut down.
            multipliedMediaSize = new Size((controllerHorizTileSize + averageColumnGap) * (tileMultiplierForMediaHorizSize + 1) - averageColumnGap, (controllerVertTileSize + averageRowGap) * (tileMultiplierForMediaHorizSize + 1) - averageRowGap);

            // Fill mode
            UseSizeIfNearest(scaledRectangle.Size, multipliedMediaSize, ref closestHeightDistance, ref closestSize);

         }

         scaledRectangle.Size = closestSize;
         // Each dimension is clamped to the wall separately, and `AdjustForAspectRatio` runs after
         // each clamp.
         if (scaledRectangle.Width > TotalSize.Width)
         {
            scaledRectangle.Width = TotalSize.Width;
            scaledRectangle = AdjustForAspectRatio(scaledRectangle);
         }
         if (scaledRectangle.Height > TotalSize.Height)
         {
            scaledRectangle.Height = TotalSize.Height;
            scaledRectangle = AdjustForAspectRatio(scaledRectangle);
         }

         // The scale is the chosen size over the original size; for example, 1920 wide to 3820
         // wide gives about 1.99.
         adjustedScale = new PointF(Convert.ToSingle(scaledRectangle.Width) / Convert.ToSingle(position.Width), Convert.ToSingle(scaledRectangle.Height) / Convert.ToSingle(position.Height));
         adjustedOffset = new Point(scaledRectangle.Left - position.Left, scaledRectangle.Top - position.Top);
         // The offset is then passed through the same snapping and marquee rules as a drag, using
         // the adjusted scale.
         ComputeAdjustedOffset(windowIndex, ref adjustedOffset, adjustedScale);
      }

      /// <summary>
      /// Delete all windows but one
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      public void DeleteAllWindowButOne(int windowIndex)
      {
         DeleteAllWindowButOneInternal(windowIndex);
         OnLayoutChanged();
      }

      /// <summary>
      /// Check if bringing to front is allowed
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      /// <returns>True if bringing to front possible</returns>
      public bool CanBringToFront(int windowIndex)
      {
         return CanBringForward(windowIndex);
      }

      /// <summary>
      /// Check if renaming source is allowed
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      /// <returns>True if renaming source possible</returns>
      public bool CanRenameSource(int windowIndex)
      {
         // Window 0 can never have its source renamed; every other index can.
         if (windowIndex == 0)
            return false;
         return true;
      }

      /// <summary>
      /// Check if bringing forward is allowed
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      /// <returns>True if bringing forward possible</returns>
      public virtual bool CanBringForward(int windowIndex)
      {
         // The marquee never moves forward, and nothing moves without the appliance's z-index
         // support.
         if (MarqueeIndex == windowIndex)
            return false;
         if (Capabilities.IsSupported(Appliance.Capability.Window_Zindex) != Appliance.CommandStatus.OK)
            return false;
         // The window must exist and must not already be at the highest level (Z of `WindowsCount`
         // - 1).
         if (windowIndex != InvalidWindowIndex && windowIndex < Windows.Count && Windows[windowIndex].Z < WindowsCount - 1)
         {
            // Walks `ZOrderedWindows` from its start up to this window, skipping the marquee; the
            // first overlap found means moving forward would change what is visible. The loop
            // stops only when it reaches this window's entry.
            for (int i = 0; windowIndex != ZOrderedWindows[i]; ++i) //test all windows before including window in ZOrder
            {
               if (ZOrderedWindows[i] != MarqueeIndex)
               {
                  if (Windows[windowIndex].Position.IntersectsWith(Windows[ZOrderedWindows[i]].Position))
                     return true;
               }
            }
         }
         return false;
      }

      /// <summary>
      /// Check if sending backward is allowed
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      /// <returns>True if sending backward possible</returns>
      public virtual bool CanSendBackward(int windowIndex)
      {
         if (MarqueeIndex == windowIndex)
            return false;
         if (Capabilities.IsSupported(Appliance.Capability.Window_Zindex) != Appliance.CommandStatus.OK)
            return false;
         // A window already at Z 0 cannot go further back.
         if (windowIndex != InvalidWindowIndex && windowIndex < Windows.Count && windows[windowIndex].Z != 0)
         {
            // Scans from position Count minus this window's Z to the end of the ordered list and
            // reports true on the first window that overlaps it.
            for (int i = windows.ZOrderedList.Count - windows[windowIndex].Z; i < windows.ZOrderedList.Count; ++i) //test all windows after including window in ZOrder
            {
               if (windowIndex != MarqueeIndex)
               {
                  if (windows[windowIndex].Position.IntersectsWith(windows[windows.ZOrderedList[i]].Position))
                     return true;
               }
            }
         }
         return false;
      }

      /// <summary>
      /// Check if send to back is allowed
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      /// <returns>True if send to back possible</returns>
      public virtual bool CanSendToBack(int windowIndex)
      {
         return CanSendBackward(windowIndex);
      }
      #endregion ApplianceControllerInstance PUBLIC Methods

      #region ApplianceControllerInstance PROTECTED Methods

      /// <summary>
      /// Bring window to the front
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      public virtual void BringToFront(int windowIndex)
      {
         using (new NetworkActivity(this))
         {
            // Server ZOrder
            if (WindowList[windowIndex].Z == WindowsCount - 1) //aready at front
               return;

            {
               // The window is sent one level above the highest normal level, and the marquee then
               // goes one level above that so it stays on top.
               WindowList[windowIndex].Z = WindowsCount;
               layout.SetWindow(windowIndex, WindowsCount);

               if (InvalidWindowIndex != MarqueeIndex)
               {
                  WindowList[MarqueeIndex].Z = WindowsCount + 1;
                  layout.SetWindow(MarqueeIndex, WindowsCount + 1);
               }
            }
         }

         OnLayoutChanged();
      }

      /// <summary>
      /// Bring window forward
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      public virtual void BringForward(int windowIndex)
      {
         // No change when the window's Z already equals `WindowsCount`.
         if (windows[windowIndex].Z == WindowsCount) //already at front
            return;

         int i = -1;
         int indexObstacle = -1;
         int zObstacle = -1;
         // Searches toward the start of the ordered list for the nearest window, other than the
         // marquee, that overlaps this one.
         for (i = windows.ZOrderedList.IndexOf(windowIndex) - 1; i >= 0; --i) //test all windows before including window in ZOrder
         {
            if (windows.ZOrderedList[i] != MarqueeIndex)
            {
               if (windows[windowIndex].Position.IntersectsWith(windows[windows.ZOrderedList[i]].Position))
               {
                  indexObstacle = i;
                  zObstacle = windows[windows.ZOrderedList[i]].Z;
                  break;
               }
            }
         }

         // Local Z values of the entries ahead of the overlapping window go up by one to make
         // room; only the moved window's level is sent to the device.
         for (i = indexObstacle - 1; i >= 0; --i)
         {
            windows[windows.ZOrderedList[i]].Z = windows[windows.ZOrderedList[i]].Z + 1;
         }

         // The window lands one level above the window that overlapped it.
         windows[windowIndex].Z = zObstacle + 1;
         layout.SetWindow(windowIndex, zObstacle + 1);

         OnLayoutChanged();
      }

      /// <summary>
      /// Send window to the back
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      public void SendToBack(int windowIndex)
      {
         if (windows[windowIndex].Z == 0)
            return;

         // Every window's local Z goes up by one, including the moved window, which is then reset
         // to 0.
         foreach (Appliance.StreamingWindow win in windows)
         {
            win.Z++;
         }
         windows[windowIndex].Z = 0;
         layout.SetWindow(windowIndex, 0);

         OnLayoutChanged();
      }

      /// <summary>
      /// Send window backwards
      /// </summary>
      /// <param name="windowIndex">Window index</param>
      public void SendBackward(int windowIndex)
      {
         if (windows[windowIndex].Z == 0)
            return;

         int i = -1;
         int indexObstacle = -1;
         int zObstacle = -1;
         // Finds the first overlapping window in the same range `CanSendBackward` scans; unlike
         // the forward search, the marquee is not skipped here.
         for (i = windows.ZOrderedList.Count - windows[windowIndex].Z; i < windows.ZOrderedList.Count; ++i) //test all windows after including window in ZOrder
         {
            if (windows[windowIndex].Position.IntersectsWith(windows[windows.ZOrderedList[i]].Position))
            {
               indexObstacle = i;
               zObstacle = windows[windows.ZOrderedList[i]].Z;
               break;
            }
         }

         // Entries from the start of the ordered list through the overlapping one go up by one;
         // the moved window then takes the overlapping window's old level.
         for (i = 0; i <= indexObstacle; ++i)
         {
            windows[windows.ZOrderedList[i]].Z = windows[windows.ZOrderedList[i]].Z + 1;
         }

         windows[windowIndex].Z = zObstacle;
         layout.SetWindow(windowIndex, zObstacle);
         OnLayoutChanged();
      }
      public virtual void ChangeZOrder(int windowIndex, int newZOrder)
      {
         // The top level (`WindowsCount` - 1) and level 0 are handed to `BringToFront` and
         // `SendToBack`, which also handle the marquee and the other windows.
         if (windows[windowIndex].Z == newZOrder)
            return;
         else if (newZOrder == WindowsCount - 1)
         {
            BringToFront(windowIndex);
            return;
         }
         else if (newZOrder == 0)
         {
            SendToBack(windowIndex);
            return;
         }

         int i = -1;
         int limit = -1;
         // Moving back raises by one the windows between the new and old levels; moving forward
         // lowers them by one. For example, with 6 entries a window going from Z 2 to Z 4 lowers
         // list entries 1 and 2 and is sent to the device as 5.
         if (newZOrder < windows[windowIndex].Z) // modified window is going toward the back, other window will go forward
         {
            i = windows.ZOrderedList.Count - windows[windowIndex].Z;
            limit = windows.ZOrderedList.Count - newZOrder;
            for (; i < limit; ++i)
            {
               windows[windows.ZOrderedList[i]].Z = windows[windows.ZOrderedList[i]].Z + 1;
            }
         }
         else if (newZOrder > windows[windowIndex].Z) // modified window is going forward, other will go toward the back
         {
            i = windows.ZOrderedList.Count - newZOrder - 1; // -1 exclude marquee index
            limit = windows.ZOrderedList.Count - windows[windowIndex].Z - 1;// -1 exclude marquee index
            for (; i < limit; ++i)
            {
               windows[windows.ZOrderedList[i]].Z = windows[windows.ZOrderedList[i]].Z - 1;
            }
         }
         // The device inserts at the level it is sent, so a window moving forward goes just above that level.
         int deviceZ = newZOrder > windows[windowIndex].Z ? newZOrder + 1 : newZOrder;
         windows[windowIndex].Z = newZOrder;
         layout.SetWindow(windowIndex, deviceZ);
         OnLayoutChanged();
      }
      public Appliance.CommandStatus Dir(string path, out string[] items)
      {
         // Passes straight through to the appliance, outside any `NetworkActivity` scope.
         return appliance.Dir(path, out items);
      }

      public void Keyboard(int scancode, Appliance.KeyState keyState)
      {
         using (new NetworkActivity(this))
         {
            appliance.Keyboard(scancode, keyState);
         }
      }

      public void Keyboard(int scancode, Appliance.KeyState keyState, int windowIndex)
      {
         using (new NetworkActivity(this))
         {
            // The same as the overload above, but the key goes to the given window.
            appliance.Keyboard(scancode, keyState, windowIndex);
         }
      }

      public void Mouse(Point position, bool isLeftDown, bool isRightDown, int wheelTicks)
      {
         using (new NetworkActivity(this))
         {
            appliance.Mouse(position, isLeftDown, isRightDown, wheelTicks);
         }
      }
      #endregion ApplianceControllerInstance PROTECTED Methods

      #region protected Methods

      /// <summary>
      /// Add new streaming window
      /// </summary>
      /// <param name="source">Source name</param>
      /// <param name="position">Window position</param>
      protected virtual int AddWindowInternal(string source, Rectangle position)
      {
         int windowIndex;

         // `NoSource` and virtual sources both create a window with no device source; a virtual
         // source is applied afterwards through `SetSource`, which builds its touring schedule.
         if (source == NoSource || IsSourceVirtual(source))
         {
            layout.AddWindow(position, string.Empty, out windowIndex);
         }
         else
         {
            layout.AddWindow(position, source, out windowIndex);
         }

         Appliance.StreamingWindow sw;
         layout.GetWindow(windowIndex, out sw);
         // The device's own view of the new window is read back and added to the local list,
         // keeping the two in step.
         windows.Add(sw);

         LayoutChanged(this, new EventArgs());

         // `WindowAdded` is raised only when something has subscribed to it.
         if (this.WindowAdded != null)
         {
            this.WindowAdded(this, new EventArgs());
         }

         // Keep the marquee (if enabled) in front
         if (this.MarqueeIndex != InvalidWindowIndex)
         {
            this.BringToFront(MarqueeIndex);
         }

         // Runs after the window exists and events have fired, because `SetSource` needs a valid
         // window index.
         if (IsSourceVirtual(source))
            SetSource(windowIndex, source);

         // The device's index is returned so `AddWindow` can resize the window afterwards.
         return windowIndex;
      }

      protected virtual void SnapToRectangles(int threshold, ref Rectangle adjustedPosition, ref int closestDistance, ref Point closestSnapPoint, ref Point closestTargetSnapPoint)
      {
         // Output corner snapping happens only when `SnapToOutputs` is set; the threshold argument
         // is not used here.
         if (SnapToOutputs)
         {
            ComputeAdjustedOffsetRectangles(MonitorRects, ref adjustedPosition, ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
         }
      }

      /// <summary>
      /// Three point sets are tried in a fixed order (other windows, output edge midpoints and
      /// centers, then the wall center), each behind its own switch.
      /// </summary>
      protected virtual void SnapSizeToPoints(int threshold, int windowIndex, ref Rectangle adjustedPosition, ref int closestDistance, ref Point closestSnapPoint, ref Point closestTargetSnapPoint)
      {
         if (SnapToWindows)
         {
            ComputeAdjustedOffsetWindows(windowIndex, ref adjustedPosition, ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
         }

         if (SnapToOutputsCenters)
         {
            ComputeAdjustedOffsetRectanglesCenters(MonitorRects, ref adjustedPosition, ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
         }

         if (SnapToWallCenter)
         {
            // Only the window's center is compared with the wall's center.
            UseIfNearest(new Point(TotalSize.Width / 2, TotalSize.Height / 2), adjustedPosition.GetCenter(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
         }
      }

      protected void ComputeAdjustedOffsetRectangles(List<Rectangle> rectangles,
         ref Rectangle adjustedPosition, ref int closestDistance, ref Point closestSnapPoint, ref Point closestTargetSnapPoint)
      {
         // Only outputs the moving rectangle overlaps are tried, and each corner is matched only
         // with the same corner of the window.
         foreach (Rectangle r in rectangles)
         {
            if (r.IntersectsWith(adjustedPosition))
            {
               UseIfNearest(r.GetTopLeft(), adjustedPosition.GetTopLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               UseIfNearest(r.GetTopRight(), adjustedPosition.GetTopRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               UseIfNearest(r.GetBottomLeft(), adjustedPosition.GetBottomLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               UseIfNearest(r.GetBottomRight(), adjustedPosition.GetBottomRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
            }
         }
      }

      protected void ComputeAdjustedOffsetRectanglesCenters(List<Rectangle> rectangles,
         ref Rectangle adjustedPosition, ref int closestDistance, ref Point closestSnapPoint, ref Point closestTargetSnapPoint)
      {
         // Only overlapped outputs are tried: matching edge midpoints and the center of each.
         foreach (Rectangle r in rectangles)
         {
            if (r.IntersectsWith(adjustedPosition))
            {
               UseIfNearest(r.GetCenterLeft(), adjustedPosition.GetCenterLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               UseIfNearest(r.GetCenterRight(), adjustedPosition.GetCenterRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               UseIfNearest(r.GetCenterTop(), adjustedPosition.GetCenterTop(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               UseIfNearest(r.GetCenterBottom(), adjustedPosition.GetCenterBottom(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               UseIfNearest(r.GetCenter(), adjustedPosition.GetCenter(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
            }
         }
      }
      #endregion protected Methods
   }
}
