/*
 * Manages where video windows go on a layout that spans several monitors, and keeps caches of the
 * appliance's audio encoders and tracks. Free space is found by starting from the monitor
 * rectangles and carving out each occupied window rectangle into smaller pieces. Overlapping
 * windows are then moved into the best-fitting pieces, and the largest window is halved when
 * nothing fits. Every position change is written both to the local windows list and to the layout
 * so the two stay in step; the marquee window is left out of most of this. Audio encoder and track
 * commands go to the appliance first, and only on success is the result mirrored into a dictionary
 * cache and a list-changed event raised.
 */
namespace NetworkAPI {
   using System.Collections.Generic;
   using System.Drawing;
   using System;

   using System.Linq;
   using System.Text;
   using System.Threading;
   using Matrox.Extensions;



   public partial class ApplianceControllerInstance {

      #region Protected methods

      /// <summary>
      /// For every window except windowIndex, tries 20 point pairs against the moving rectangle and
      /// keeps the pair with the smallest SqrDistance in the ref arguments. The first 16 pairs
      /// match each corner of the other window with each corner of adjustedPosition. The last four
      /// match opposite edge centers, such as the other window's left center with the moving one's
      /// right center. The caller must seed closestDistance, since only a smaller value replaces
      /// it. On a tie, the pair checked first wins.
      /// </summary>
      protected void ComputeAdjustedOffsetWindows(int windowIndex, ref Rectangle adjustedPosition, ref int closestDistance, ref Point closestSnapPoint, ref Point closestTargetSnapPoint) {

         for (int i = 0; i < windows.Count; ++i) {
            if (i != windowIndex) {
               Rectangle compareWindowPosition = windows[i].Position;
               this.UseIfNearest(compareWindowPosition.GetTopLeft(), adjustedPosition.GetTopLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetTopLeft(), adjustedPosition.GetBottomRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetTopLeft(), adjustedPosition.GetTopRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetTopLeft(), adjustedPosition.GetBottomLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetTopRight(), adjustedPosition.GetTopRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetTopRight(), adjustedPosition.GetBottomRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetTopRight(), adjustedPosition.GetBottomLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetTopRight(), adjustedPosition.GetTopLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetBottomLeft(), adjustedPosition.GetBottomLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetBottomLeft(), adjustedPosition.GetBottomRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetBottomLeft(), adjustedPosition.GetTopRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetBottomLeft(), adjustedPosition.GetTopLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetBottomRight(), adjustedPosition.GetBottomRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetBottomRight(), adjustedPosition.GetBottomLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetBottomRight(), adjustedPosition.GetTopLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetBottomRight(), adjustedPosition.GetTopRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               // Only opposite edge centers are paired, so a window can snap flush beside, above
               // or below another with their middles lined up.
               this.UseIfNearest(compareWindowPosition.GetCenterLeft(), adjustedPosition.GetCenterRight(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetCenterRight(), adjustedPosition.GetCenterLeft(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetCenterTop(), adjustedPosition.GetCenterBottom(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
               this.UseIfNearest(compareWindowPosition.GetCenterBottom(), adjustedPosition.GetCenterTop(), ref closestDistance, ref closestSnapPoint, ref closestTargetSnapPoint);
            }
         }
      }

      /// <summary>
      /// Shifts the rectangle without resizing it so that it lies within 0..TotalSize. Example:
      /// Left -10 and Width 100 with TotalSize.Width 1920 gives an offset of +10, so Left becomes
      /// 0.
      /// </summary>
      protected virtual void KeepInBounds(ref Rectangle adjustedPosition) {
         if (adjustedPosition.Left < 0) {
            adjustedPosition.Offset(-adjustedPosition.Left, 0);
         }

         if (adjustedPosition.Top < 0) {
            adjustedPosition.Offset(0, -adjustedPosition.Top);
         }

         // The right and bottom checks run after the left and top ones, so the far edge wins for
         // an oversized rectangle. Example: Left -10, Width 2000, total 1920: Left first moves to
         // 0, then Right 2000 is pulled back to 1920, leaving Left at -80.
         if (adjustedPosition.Right > TotalSize.Width) {
            adjustedPosition.Offset(TotalSize.Width - adjustedPosition.Right, 0);
         }

         if (adjustedPosition.Bottom > TotalSize.Height) {
            adjustedPosition.Offset(0, TotalSize.Height - adjustedPosition.Bottom);
         }
      }

      /// <summary>
      /// Replaces the stored best only on a strictly smaller distance, so earlier candidates win
      /// ties. The stored point pair records both the moving point and the point it would snap to.
      /// </summary>
      protected void UseIfNearest(Point targetSnapPoint, Point snapPoint, ref int closestDistance, ref Point closestSnapPoint, ref Point closestTargetSnapPoint) {
         int currentDistance = targetSnapPoint.SqrDistance(snapPoint);

         if (currentDistance < closestDistance) {
            closestDistance = currentDistance;
            closestSnapPoint = snapPoint;
            closestTargetSnapPoint = targetSnapPoint;
         }
      }

      /// <summary>
      /// Deletes from the last index down to 0 so that RemoveAt never shifts an index not yet
      /// visited. Each deletion is applied to the layout and to the local list at the same index,
      /// keeping the two aligned. The surviving window ends up at index 0.
      /// </summary>
      protected void DeleteAllWindowButOneInternal(int windowIndex) {
         for (int j = windows.Count - 1; j >= 0; --j) {
            if (j != windowIndex) {
               layout.DeleteWindow(j);
               windows.RemoveAt(j);
            }
         }
         // The marquee may have been deleted or may have moved to index 0, so its index is read
         // again from the layout.
         MarqueeIndex = GetMarqueeWindowIndex();
      }
      /// <summary>
      /// The distance is the smaller of the width gap and the height gap. Example: current 800x600
      /// against target 1024x768 gives min(224, 168) = 168. Because the test is &lt;=, a later
      /// candidate with an equal distance replaces an earlier one.
      /// </summary>
      protected void UseSizeIfNearest(Size currentSize, Size targetSize, ref int minDistance, ref Size newSize) {
         int distance = Math.Min(Math.Abs(currentSize.Width - targetSize.Width), Math.Abs(currentSize.Height - targetSize.Height));
         if (distance <= minDistance) {
            minDistance = distance;
            newSize = targetSize;
         }
      }

      /// <summary>
      /// Get a free location large enough to host the new window
      /// </summary>
      /// <returns></returns>
      protected virtual Rectangle GetFreeLocation() {
         // The marquee window is not treated as an occlusion, so the space under it counts as
         // free. The largest free piece by area is then trimmed to the screen aspect ratio.
         List<Rectangle> occlusions = new List<Rectangle>(Windows.Count);

         foreach (var window in Windows) {
            if (window.Index != MarqueeIndex) {
               occlusions.Add(window.Position);
            }
         }

         List<Rectangle> availableSpace = GetFreeLocations(occlusions);
         // With no free piece this is an empty rectangle. AdjustForAspectRatio then takes its else
         // branch with width 0 and returns a 0x0 rectangle at the origin.
         Rectangle space = GetLargestRectangle(availableSpace);
         return AdjustForAspectRatio(space);
      }


      //this method makes sure that the available spaces are 
      // 1. Inside the bounds of the monitors (MonitorRects)
      // 2. And bigger than the minimum allowable window size (MinWindowSize)
      protected List<Rectangle> GetFreeLocations(List<Rectangle> occlusions) {
         // Starts from a copy of MonitorRects so the carving below never changes the monitor list
         // itself.
         List<Rectangle> areas = new List<Rectangle>(MonitorRects);  // copy the list

         foreach (Rectangle occlusionRectangle in occlusions) {
            int areaIndex = 0;

            // ProcessOcclusion removes the current area and appends its leftover pieces at the
            // end, then returns the same index. That index now points at the next area, so nothing
            // is skipped. The appended pieces lie outside the occlusion and simply advance the
            // loop when they are reached.
            while (areaIndex < areas.Count) {
               if (occlusionRectangle.IntersectsWith(areas[areaIndex])) {
                  // The window intersects one of the free spaces, the free space
                  // is split in two or more free spaces and the free space
                  // that has been split is removed from the list of spaces
                  areaIndex = ProcessOcclusion(occlusionRectangle, areaIndex, ref areas);

               } else {
                  ++areaIndex;
               }
            }
         }

         // Pieces are never merged. A free band above a window can therefore come back as up to
         // three separate rectangles, which affects what "largest" or "best" picks later.
         areas.Sort(new AreaSorter());


         // Both sides must be strictly greater than MinWindowSize; a piece exactly that size is
         // dropped.
         return areas.Where(x => x.Width > MinWindowSize && x.Height > MinWindowSize).ToList();
      }




      /// <summary>
      /// Halves the width and height of the largest window among windowsToUse, keeping its top-left
      /// corner. Ties on area go to the smaller Top, then the smaller Left. Example: an 800x600
      /// window at (100,50) becomes 400x300 at (100,50). The new rectangle is written to the layout
      /// and to the local list.
      /// </summary>
      protected void MakeRoom(List<int> windowsToUse) {
         int largestWindowIndex = 0;
         int largestArea = 0;
         Rectangle lowerLeftWindow = new Rectangle();

         foreach (var index in windowsToUse) {
            var windowParams = windows[index].Position;
            int tempArea = windowParams.Width * windowParams.Height;
            if (largestArea < tempArea) {
               largestArea = tempArea;
               largestWindowIndex = index;
               lowerLeftWindow = windowParams;
            } else if (largestArea == tempArea) {
               // On equal areas the window with the smaller Top is chosen. If Top is also equal,
               // the one with the smaller Left is chosen.
               if (lowerLeftWindow.Top > windowParams.Top) {
                  lowerLeftWindow = windowParams;
                  largestWindowIndex = index;
               } else if (lowerLeftWindow.Top == windowParams.Top && lowerLeftWindow.Left > windowParams.Left) {
                  lowerLeftWindow = windowParams;
                  largestWindowIndex = index;
               }
            }
         }

         {
            var newLocation = new Rectangle(lowerLeftWindow.Location, new Size(lowerLeftWindow.Size.Width / 2, lowerLeftWindow.Size.Height / 2));
            layout.SetWindow(largestWindowIndex, newLocation);
            windows[largestWindowIndex].Position = newLocation;
         }
      }


      /// Moves all streaming windows listed in the parameter obstructedWindowIndexes
      /// to free spaces
      ///  
      protected bool RelocateWindows(List<int> obstructedWindowIndexes, List<int> unobstructedWindowIndexes, Rectangle destination) {
         // Occlusions are the destination rectangle plus every unobstructed window, so moved
         // windows avoid both. Both list arguments are changed in place: obstructed is sorted and
         // emptied, and unobstructed gains every window that has been placed.
         List<Rectangle> occlusions = new List<Rectangle>(unobstructedWindowIndexes.Count + 1);

         occlusions.Add(destination);

         foreach (int windowIndex in unobstructedWindowIndexes) {
            occlusions.Add(windows[windowIndex].Position);

         }


         {
            List<Rectangle> freeSpaceList = GetFreeLocations(occlusions);

            if (freeSpaceList.Count == 0) {
               // The retry passes an empty unobstructed list, so the recursion happens at most
               // once. In that retry only the destination occludes, and all other windows are
               // repositioned.
               if (unobstructedWindowIndexes.Count != 0) {
                  // Unobstructed windows probably fit over the destination rectangle so this algorithm
                  // will consider them overlapping. As such we might succeed at fitting the other windows
                  // but here we should attempt to fit them on top of each other.
                  List<int> composedObstructedWindowIndexes = new List<int>(obstructedWindowIndexes);
                  composedObstructedWindowIndexes.AddRange(unobstructedWindowIndexes);
                  return this.RelocateWindows(composedObstructedWindowIndexes, new List<int>(), destination);
               } else {
                  return false;
               }
            }


            //clever ordering heuristic
            obstructedWindowIndexes.Sort(new DescendingWindowComparer(windows.GetCopy()));

            // Windows are placed one at a time, first in sorted order. Each placed window becomes
            // an occlusion for the next one, so placed windows never overlap each other.
            while (obstructedWindowIndexes.Count != 0) {

               // The first pass cannot get here, because the same occlusions already produced free
               // space above. In later passes the unobstructed list includes windows placed so
               // far, so MakeRoom may halve one of them. The occlusions are then rebuilt from the
               // new positions.
               if (GetFreeLocations(occlusions).Count == 0) {
                  MakeRoom(unobstructedWindowIndexes);
                  //recompute the occlusion boxes
                  occlusions = new List<Rectangle>(unobstructedWindowIndexes.Count + 1);
                  occlusions.Add(destination);
                  foreach (int windowIndex in unobstructedWindowIndexes) {
                     occlusions.Add(windows[windowIndex].Position);
                  }
               }

               Rectangle closestSpace = GetBestSpace(occlusions, obstructedWindowIndexes[0]);

               FitInSpace(obstructedWindowIndexes[0], closestSpace);

               // The placed window moves to the unobstructed list, so a later MakeRoom may shrink
               // it too.
               unobstructedWindowIndexes.Add(obstructedWindowIndexes[0]);
               occlusions.Add(windows[obstructedWindowIndexes[0]].Position);

               obstructedWindowIndexes.RemoveAt(0);
            }
            return true;

         }
      }

      /// <summary>
      /// Returns the first free piece, in AscendingRectComparer order, that is at least as wide and
      /// as tall as the window. If no piece is large enough, it returns the last piece in that
      /// order, and FitInSpace then shrinks the window to fit it.
      /// </summary>
      protected Rectangle GetBestSpace(List<Rectangle> occlusions, int sourceIndex) {

         List<Rectangle> freeSpaces = GetFreeLocations(occlusions);

         freeSpaces.Sort(new AscendingRectComparer());

         foreach (Rectangle space in freeSpaces) {
            if (space.Width >= windows[sourceIndex].Position.Width &&
               space.Height >= windows[sourceIndex].Position.Height) {
               return space;
            }
         }
         return freeSpaces.Last();
      }

      /// <summary>
      /// Moves the window's top-left corner to the destination's, then clips the width and then the
      /// height, reapplying the aspect ratio after each clip. Both checks compare against the
      /// window's original size, because the list is written only at the end. Example with a
      /// 1920x1080 screen: a 1280x720 window into a 640x600 space first becomes 640x720, then
      /// 640x360. The height check sets 600, and the aspect pass brings it back to 640x360.
      /// </summary>
      protected void FitInSpace(int windowIndex, Rectangle destination) {
         Rectangle tempRect = windows[windowIndex].Position;

         tempRect.Location = destination.Location;

         if (destination.Width < windows[windowIndex].Position.Width) {
            tempRect.Width = destination.Width;
            tempRect = AdjustForAspectRatio(tempRect);
         }

         if (destination.Height < windows[windowIndex].Position.Height) {
            tempRect.Height = destination.Height;
            tempRect = AdjustForAspectRatio(tempRect);
         }

         windows[windowIndex].Position = tempRect;
         layout.SetWindow(windowIndex, tempRect);
      }


      /// <summary>
      /// From a list of rectangle, get the largest one, based on its area
      /// </summary>
      /// <param name="areas"></param>
      /// <returns></returns>
      protected Rectangle GetLargestRectangle(List<Rectangle> areas) {
         // Uses a strict comparison, so the first of several equal-area rectangles is kept. If the
         // list is empty or every area is zero, the result is an empty rectangle at the origin.
         if (areas.Count > 0) {
            Rectangle maxRectangle = new Rectangle();
            int maxRectArea = 0;

            foreach (var rect in areas) {
               var rectArea = rect.Width * rect.Height;
               if (maxRectArea < rectArea) {
                  maxRectangle = rect;
                  maxRectArea = rectArea;
               }
            }

            return maxRectangle;
         }

         return new Rectangle(0, 0, 0, 0);

      }

      /// <summary>
      /// When a reserved space (represented with a (rectangle definition) intersects with an available space area, this method
      /// will remove the available space from the available space list 
      /// and create one or many space based of the free space in the reserved rectangle space.
      /// </summary>
      /// <param name="occlusionRectangle"></param>
      /// <param name="areaIndex">Available space index where the client are occludes</param>
      /// <param name="areas">Available space list</param>
      /// <returns></returns>
      protected int ProcessOcclusion(Rectangle occlusionRectangle, int areaIndex, ref List<Rectangle> areas) {
         // Splits the free area around its overlap with the occlusion into up to eight pieces,
         // like a 3x3 grid with the centre cell removed. Example: area (0,0,100,100) with
         // occlusion (40,40,20,20) yields four 40x40 corners, top and bottom strips of 20x40, and
         // left and right strips of 40x20. Each piece is added only when the overlap leaves room
         // on that side.
         Rectangle workingRect = areas[areaIndex];
         Rectangle intersection = Rectangle.Intersect(workingRect, occlusionRectangle);
         areas.RemoveAt(areaIndex);

         // When the occlusion covers the whole area, no piece is added and the area simply
         // disappears from the list.
         if (workingRect.Equals(intersection) == false) {
            if (intersection.Top > workingRect.Top && intersection.Left > workingRect.Left) {
               areas.Add(new Rectangle(workingRect.Left,
                                       workingRect.Top,
                                       intersection.Left - workingRect.Left,
                                       intersection.Top - workingRect.Top));
            }

            if (intersection.Top > workingRect.Top) {
               areas.Add(new Rectangle(intersection.Left,
                                       workingRect.Top,
                                       intersection.Width,
                                       intersection.Top - workingRect.Top));
            }

            if (intersection.Top > workingRect.Top && intersection.Right < workingRect.Right) {
               areas.Add(new Rectangle(intersection.Right,
                                       workingRect.Top,
                                       workingRect.Right - intersection.Right,
                                       intersection.Top - workingRect.Top));
            }

            if (intersection.Left > workingRect.Left) {
               areas.Add(new Rectangle(workingRect.Left,
                                       intersection.Top,
                                       intersection.Left - workingRect.Left,
                                       intersection.Height));
            }

            if (intersection.Right < workingRect.Right) {
               areas.Add(new Rectangle(intersection.Right,
                                       intersection.Top,
                                       workingRect.Right - intersection.Right,
                                       intersection.Height));
            }

            if (intersection.Bottom < workingRect.Bottom && intersection.Left > workingRect.Left) {
               areas.Add(new Rectangle(workingRect.Left,
                                       intersection.Bottom,
                                       intersection.Left - workingRect.Left,
                                       workingRect.Bottom - intersection.Bottom));
            }

            if (intersection.Bottom < workingRect.Bottom) {
               areas.Add(new Rectangle(intersection.Left,
                                       intersection.Bottom,
                                       intersection.Width,
                                       workingRect.Bottom - intersection.Bottom));
            }

            if (intersection.Bottom < workingRect.Bottom && intersection.Right < workingRect.Right) {
               areas.Add(new Rectangle(intersection.Right,
                                       intersection.Bottom,
                                       workingRect.Right - intersection.Right,
                                       workingRect.Bottom - intersection.Bottom));
            }

         }

         // The index is returned unchanged. Because the area was removed, the caller's loop next
         // examines the element that slid into this slot.
         return areaIndex;
      }


      /// <summary>
      /// If the screen resolution aspect ratio is different than the window composition node aspect ratio, 
      /// this will adjust the composition node destination rectangle position and so that the widow retains 
      /// the screen height / width ratio specified in the screenresolution.
      /// </summary>
      /// The following two lines of code builds on the principle that if the ratio of a screen width and height is the 
      /// same as the ratio of a window width and height of the same aspect ratio, it means that the window has 
      /// a surface identical to the screen surface.
      /// 
      /// Then (Screen.WidthHeightRatio / Window.WidthHeightRatio) can be reduced to Screen.Linear / Window.Linear ratios
      /// because the same surface means that we have a window of an identical area.
      /// 
      /// T = surface ratio
      /// a = width
      /// b = height
      /// 
      /// T   = Sa(W) / Sb(W) = S(Wa) / S(Wb) = Wa / Wb = L(W)
      /// T   = Sa(M) / Sb(M) = S(Ma) / S(Mb) = Ma / Mb = L(M)
      /// 
      /// if S = 1.0
      /// 
      /// L(W) / L(M) = 1    IFF    Wa/Wb = Ma/Mb
      /// 
      /// * <param name="position">Position</param>
      /// <returns></returns>
      protected Rectangle AdjustForAspectRatio(Rectangle position) {
         // Keeps the top-left corner and shrinks one side so that width/height matches
         // ScreenResolution. The other side is left as it is, so the result never grows.
         double screenRatio, windowRatio;

         screenRatio = Convert.ToDouble(this.ScreenResolution.Width) / Convert.ToDouble(this.ScreenResolution.Height);
         windowRatio = Convert.ToDouble(position.Width) / Convert.ToDouble(position.Height);

         // Ratios within 5% of the screen ratio, relative to it, are returned unchanged. Example:
         // with 1920x1080 (1.778), a 1280x740 window (1.730) differs by about 2.7% and is kept as
         // is.
         if (Math.Abs(screenRatio - windowRatio) / screenRatio < .05) // Some tolerance because at some point, truncation error starts showing
            return position;

         // A window wider than the screen ratio has its width cut to height*ratio; otherwise its
         // height is cut to width/ratio. Example: 1000x400 becomes 711x400, and 900x700 becomes
         // 900x506.
         if (screenRatio < windowRatio) {
            return new Rectangle(position.Left, position.Top, Convert.ToInt32(position.Height * screenRatio), position.Height);
         } else {
            return new Rectangle(position.Left, position.Top, position.Width, Convert.ToInt32(position.Width / screenRatio));
         }
      }

      /// <summary>
      /// With allowOverlap true, it returns true and changes nothing. Otherwise, windows
      /// overlapping the new position are relocated around it. windowIndex is passed by ref because
      /// a delete-all leaves the kept window at index 0. The return value reports whether placement
      /// may proceed.
      /// </summary>
      protected bool EnforceNoOverlapp(bool allowOverlap, ref int windowIndex, ref Rectangle position) {
         bool success = true;

         if (!allowOverlap) {
            List<int> unobstructedWindowIndexes = new List<int>();
            List<int> obstructedWindowIndexes = new List<int>();

            //build a list of obstructed windows
            this.BuildObstructionList(windowIndex, position, ref obstructedWindowIndexes, ref unobstructedWindowIndexes);

            if (obstructedWindowIndexes.Count != 0) {
               // Subscribers may cancel the move or allow overlap; Canceled is checked first. With
               // no subscriber, relocation always runs.
               if (this.RelocateWindowRequested != null) {
                  RelocateWindowRequestedEventArgs args = new RelocateWindowRequestedEventArgs();
                  this.RelocateWindowRequested(this, args);
                  if (args.Canceled)
                     return false;
                  else if (args.OverlapAllowed)
                     return true;
               }

               success = this.RelocateWindows(obstructedWindowIndexes, unobstructedWindowIndexes, position);

               // The delete-all prompt is offered only after relocation fails, and only if someone
               // handles it. Declining leaves success false.
               if (!success && this.DeleteAllRequested != null) {
                  DeleteAllRequestEventArgs deleteArgs = new DeleteAllRequestEventArgs();
                  this.DeleteAllRequested(this, deleteArgs);

                  if (deleteArgs.ShouldDelete) {
                     this.DeleteAllWindowButOneInternal(windowIndex);
                     windowIndex = 0;
                     success = true;
                  }
               }
            }
         }
         return success;
      }

      /// <summary>
      /// Sorts every window other than windowIndex and the marquee into the two lists. A window
      /// counts as obstructed only if it intersects position. When the window being placed is the
      /// marquee itself, every other window goes to the unobstructed list, so the marquee may
      /// overlap them.
      /// </summary>
      protected virtual void BuildObstructionList(int windowIndex, Rectangle position, ref List<int> obstructedWindowIndexes, ref List<int> unobstructedWindowIndexes) {
         for (int index = 0; index < WindowsCount; ++index) {
            if (index != windowIndex && index != MarqueeIndex) {
               if ((MarqueeIndex == InvalidWindowIndex || windowIndex != MarqueeIndex) && position.IntersectsWith(Windows[index].Position)) {
                  obstructedWindowIndexes.Add(index);
               } else {
                  unobstructedWindowIndexes.Add(index);
               }
            }
         }
      }

      protected void GetMarqueeData() {
         MarqueeIndex = this.GetMarqueeWindowIndex();
         List<Appliance.TextOverlay> textOverlays;
         // MarqueeIndex may be InvalidWindowIndex when no window is flagged as the marquee.
         this.GetWindowTextOverlays(this.MarqueeIndex, out textOverlays);
         // Only the first overlay of the marquee window is kept; with none, an empty TextOverlay
         // is used.
         if (textOverlays.Count > 0)
            this.marqueedata = textOverlays[0];
         else
            this.marqueedata = new Appliance.TextOverlay();
      }

      /// <summary>
      /// Raises MarqueeFontSizeRequired with the current marquee overlay and the height. It then
      /// replaces all overlays on the marquee window with that overlay, sending it only after the
      /// handler has returned.
      /// </summary>
      protected void UpdateMarqueeFontSize(int height) {
         MarqueeFontEventArgs args = new MarqueeFontEventArgs(this.marqueedata, height);
         this.MarqueeFontSizeRequired(this, args);

         this.Layout.ClearWindowOverlay(MarqueeIndex);
         this.Layout.AddWindowTextOverlay(MarqueeIndex, this.marqueedata);
      }

      #endregion Protected methods

      #region Private methods

      /// <summary>
      /// Reacts to the appliance connecting by reporting the ConnectionInitiated status.
      /// </summary>
      private void ApplianceConnected(object sender, EventArgs e) {
         ConnectionStatusUpdate(ConnectionStatuses.ConnectionInitiated);
      }

      /// <summary>
      /// Each update is queued separately on the thread pool, so handlers run on pool threads. Two
      /// quick updates may reach listeners in either order. The subscriber check happens when the
      /// work item runs, not when it is queued.
      /// </summary>
      private void ConnectionStatusUpdate(ConnectionStatuses status) {
         //Notify listeners that status has changed on a dedicated thread to ensure that current task is not blocked until all listeners have processed the event
         ThreadPool.QueueUserWorkItem(param => {
            if (this.ConnectionStatusChanged != null) {
               this.ConnectionStatusChanged(this, new ConnectionStatusEventArgs(status));
            }
         });
      }

      /// <summary>
      /// Unlike ConnectionStatusUpdate, this raises StartingAppliance synchronously on the calling
      /// thread.
      /// </summary>
      private void StartConditionValidation(ConnectionStatuses status) {
         if (this.StartingAppliance != null) {
            this.StartingAppliance(this, new ConnectionStatusEventArgs(status));
         }
      }


      /// <summary>
      /// The Disconnected status is only queued, while Disconnected itself is raised synchronously
      /// with the original sender. Disconnected subscribers may therefore run before
      /// ConnectionStatusChanged listeners.
      /// </summary>
      private void OnDisconnected(object sender, EventArgs args) {
         ConnectionStatusUpdate(ConnectionStatuses.Disconnected);
         if (Disconnected != null) {
            Disconnected(sender, EventArgs.Empty);
         }
      }

      /// <summary>
      /// Return the window index of the marquee. If 
      /// no marquee is available, InvalidWindowIndex is returned
      /// </summary>
      private int GetMarqueeWindowIndex() {
         // Reads the window count and client data from the layout rather than the local windows
         // list. It returns the first window whose marquee flag equals "true", ignoring case.
         int windowsCount;
         layout.GetNumberOfWindows(out windowsCount);

         for (int i = 0; i < windowsCount; ++i) {
            string isMarquee;
            layout.GetWindowClientData(i, ClientName, MarqueeName, out isMarquee);

            if (isMarquee.Equals("true", StringComparison.InvariantCultureIgnoreCase)) {
               return i;
            }
         }

         return InvalidWindowIndex;
      }

      /// <summary>
      /// Seperate a string in 4 integer integers based on the Regular expression:
      /// "^(\d{1,8})\.(\d{1,4})\.(\d{1,4})\.(\d{1,4}$)"
      /// </summary>
      /// <param name="packageVersion"></param>
      /// <param name="major"></param>
      /// <param name="minor"></param>
      /// <param name="patch"></param>
      /// <param name="build"></param>
      /// <returns>True on success, false on failure</returns>
      private static bool ExtractPackageVersionNumbers(string packageVersion,
                                                       out int major, out int minor, out int patch, out int build) {
         // All four outputs are -1 whenever the text does not match.
         major = -1;
         minor = -1;
         patch = -1;
         build = -1;
         // The major part has at most eight digits and the others at most four, so every value
         // fits in an int. Example: "12.3.45.6789" gives 12, 3, 45 and 6789.
         System.Text.RegularExpressions.Regex versionRegex = new System.Text.RegularExpressions.Regex(@"^(\d{1,8})\.(\d{1,4})\.(\d{1,4})\.(\d{1,4}$)");
         System.Text.RegularExpressions.Match matchResults = versionRegex.Match(packageVersion);

         if (matchResults.Success) {
            major = Convert.ToInt32(matchResults.Groups[1].Value);
            minor = Convert.ToInt32(matchResults.Groups[2].Value);
            patch = Convert.ToInt32(matchResults.Groups[3].Value);
            build = Convert.ToInt32(matchResults.Groups[4].Value);
         }

         return matchResults.Success;
      }

      #endregion Private methods


      public Dictionary<string, Appliance.AudioEncoderSettings> AudioEncoderCache {
         get {
            return this.audioEncoderCache;
         }
         // Raises AudioEncoderListChanged on every assignment, even when the same dictionary is
         // assigned again.
         set {
            this.audioEncoderCache = value;
            this.RaiseAudioEncoderListChanged(new EventArgs());
         }
      }



      /// <summary>
      /// Returns the capability status unchanged when audio is unsupported. If creation succeeds
      /// but reading settings back fails, the encoder exists on the appliance but is not cached,
      /// and that read's status is returned.
      /// </summary>
      public virtual Appliance.CommandStatus CreateAudioEncoder(string audioEncoderName, string sourceName) {
         Appliance.CommandStatus status;
         status = this.Capabilities.IsSupported(Appliance.Capability.Audio);
         if (Appliance.CommandStatus.OK != status) {
            return status;
         }

         status = this.Appliance.CreateAudioEncoder(audioEncoderName, sourceName);
         if (Appliance.CommandStatus.OK == status) {
            Appliance.AudioEncoderSettings settings = new Appliance.AudioEncoderSettings();
            status = this.Appliance.GetAudioEncoderSettings(audioEncoderName, out settings);
            if (Appliance.CommandStatus.OK == status) {
               this.audioEncoderCache[audioEncoderName] = settings;
               this.RaiseAudioEncoderListChanged(new EventArgs());
            }
         }

         return status;
      }




      /// <summary>
      /// After the appliance confirms the rename, the cached settings object moves to the new key
      /// and its AudioEncoderName is updated. The original name must already be a key in the cache,
      /// because the Dictionary indexer throws otherwise.
      /// </summary>
      public virtual Appliance.CommandStatus RenameAudioEncoder(string originalAudioEncoderName, string newAudioEncoderName) {
         Appliance.AudioEncoder audioEncoder = null;

         Appliance.CommandStatus status = this.appliance.GetAudioEncoder(originalAudioEncoderName, out audioEncoder);

         if (Appliance.CommandStatus.OK == status && audioEncoder != null) {
            status = audioEncoder.Rename(newAudioEncoderName);
            if (Appliance.CommandStatus.OK == status) {
               // The entry is copied to the new key before the old key is removed; reading it
               // after Remove would throw.
               this.audioEncoderCache[newAudioEncoderName] = this.audioEncoderCache[originalAudioEncoderName];
               this.audioEncoderCache[newAudioEncoderName].AudioEncoderName = newAudioEncoderName;
               this.audioEncoderCache.Remove(originalAudioEncoderName);
               this.RaiseAudioEncoderListChanged(new EventArgs());
            }
         }

         return status;
      }

      /// <summary>
      /// Builds the new encoder from the cached settings of the original, using only its
      /// SourceName. The name and State changes made to the local settings are not sent to the
      /// appliance. CreateAudioEncoder caches whatever the appliance reports, raising the list
      /// event once, and it is raised again here after the new encoder is confirmed.
      /// </summary>
      public virtual Appliance.CommandStatus CopyAudioEncoder(string originalAudioEncoderName, string newAudioEncoderName) {
         Appliance.CommandStatus status = Appliance.CommandStatus.UnknownError;

         Appliance.AudioEncoderSettings settings = null;
         Appliance.AudioEncoder audioEncoder = null;
         using (new NetworkActivity(this)) {
            // Looks the original up in the local cache only; an unknown name yields default
            // settings rather than an error.
            this.GetAudioEncoderSettings(originalAudioEncoderName, out settings);
            settings.State = Appliance.AudioEncoderSettings.AacEncoderStateAudio.Aac_Inactive;

            if (settings != null) {
               settings.AudioEncoderName = newAudioEncoderName;
               status = this.CreateAudioEncoder(newAudioEncoderName, settings.SourceName);
            }

            // A failed create is returned as it is, not replaced by a lookup of an existing name.
            if (Appliance.CommandStatus.OK == status)
               status = this.Appliance.GetAudioEncoder(newAudioEncoderName, out audioEncoder);

            if (Appliance.CommandStatus.OK == status && audioEncoder != null) {
               this.RaiseAudioEncoderListChanged(new EventArgs());
            }
         }
         return status;
      }

      /// <summary>
      /// The appliance call and the cache removal happen under one lock on the cache dictionary.
      /// The event fires only when an entry was actually removed, and handlers run while the lock
      /// is held.
      /// </summary>
      public virtual Appliance.CommandStatus DeleteAudioEncoder(string audioEncoderName) {
         using (new NetworkActivity(this)) {
            Appliance.CommandStatus status = Appliance.CommandStatus.UnknownError;

            bool deleted;
            lock (this.audioEncoderCache) {
               status = this.Appliance.DeleteAudioEncoder(audioEncoderName);
               if (Appliance.CommandStatus.OK == status) {
                  deleted = this.audioEncoderCache.Remove(audioEncoderName);

                  if (deleted) {
                     this.RaiseAudioEncoderListChanged(new EventArgs());
                  }
               }
            }
            return status;
         }
      }

      /// <summary>
      /// Hands back a new settings object built from the cached entry. Any exception, such as a
      /// missing key, yields default settings instead, so callers cannot tell a missing encoder
      /// from one with default settings.
      /// </summary>
      public void GetAudioEncoderSettings(string audioEncoderName, out Appliance.AudioEncoderSettings settings) {
         lock (this.audioEncoderCache) {
            try {
               settings = new Appliance.AudioEncoderSettings(this.audioEncoderCache[audioEncoderName]);
            } catch {
               settings = new Appliance.AudioEncoderSettings();
            }
         }
      }

      /// <summary>
      /// Fills the given dictionary from a single appliance call, with the NoAudioEncoder entry
      /// added first. Add, unlike the indexer, throws if a key repeats, including one equal to
      /// NoAudioEncoder. The appliance status is returned after the copy.
      /// </summary>
      protected Appliance.CommandStatus GetAllAudioEncodersSettings(ref Dictionary<string, Appliance.AudioEncoderSettings> audioEncoderCache) {
         audioEncoderCache.Clear();
         Dictionary<string, Appliance.AudioEncoderSettings> allSettings = null;
         Appliance.CommandStatus status = this.Appliance.GetAllAudioEncodersSettings(out allSettings);

         audioEncoderCache[this.NoAudioEncoder] = new Appliance.AudioEncoderSettings();//we must add none

         foreach (var item in allSettings) {
            audioEncoderCache.Add(item.Key, item.Value);
         }
         return status;
      }

      /// <summary>
      /// Fetches each named encoder one at a time, ignoring each call's status, and stores whatever
      /// settings come back. Because the indexer is used, repeated names overwrite each other. A
      /// name equal to NoAudioEncoder replaces the empty entry added first. action runs after every
      /// name.
      /// </summary>
      protected virtual void GetAudioEncoderSettings(ref Dictionary<string, Appliance.AudioEncoderSettings> audioEncoderCache, string[] audioEncoderNames, Action action) {
         audioEncoderCache.Clear();
         audioEncoderCache[this.NoAudioEncoder] = new Appliance.AudioEncoderSettings();//we must add a none entry

         foreach (var name in audioEncoderNames) {
            Appliance.AudioEncoderSettings settings = null;
            this.Appliance.GetAudioEncoderSettings(name, out settings);
            audioEncoderCache[name] = settings;

            if (action != null) {
               action();
            }
         }
      }

      /// <summary>
      /// Removes one trailing " (n)" suffix, then tries the bare name, then "name (1)", "name (2)"
      /// and so on until one is unused. Example: base "Mic (3)" with "Mic" and "Mic (1)" taken
      /// gives "Mic (2)".
      /// </summary>
      public string GetNewAudioEncoderName(string baseName) {
         System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@" \(\d+\)$");
         var cleanBaseName = r.Replace(baseName, String.Empty);

         StringBuilder newNameBuilder = new StringBuilder();

         int nameCount = 0;
         do {
            newNameBuilder.Clear();
            newNameBuilder.Append(cleanBaseName);

            if (nameCount > 0)
               newNameBuilder.Append(" (" + nameCount.ToString() + ")");

            nameCount++;
         } while (this.DoesAudioEncoderAlreadyExist(newNameBuilder.ToString()));

         return newNameBuilder.ToString();
      }

      /// <summary>
      /// Compares against AudioEncoderNames using current-culture rules and ignoring case, so "MIC"
      /// and "mic" count as the same name.
      /// </summary>
      public bool DoesAudioEncoderAlreadyExist(string name) {
         int foundIndex = Array.FindIndex(this.AudioEncoderNames, audioEncoderName => audioEncoderName.Equals(name, System.StringComparison.CurrentCultureIgnoreCase));
         return (-1 != foundIndex);
      }

      /// <summary>
      /// Same as the three-argument overload with no per-item callback.
      /// </summary>
      protected Appliance.CommandStatus GetAllAudioEncodersSettings(ref Dictionary<string, Appliance.AudioEncoderSettings> audioEncoderCache, string[] audioEncoderNames) {
         return this.GetAllAudioEncodersSettings(ref audioEncoderCache, audioEncoderNames, null);
      }

      /// <summary>
      /// NoAudioEncoder names are skipped, so the empty entry added first is never overwritten. A
      /// failed fetch leaves that name out of the cache but the loop carries on. The returned
      /// status is the last failure, or OK if none failed. action runs only after each successful
      /// fetch.
      /// </summary>
      protected virtual Appliance.CommandStatus GetAllAudioEncodersSettings(ref Dictionary<string, Appliance.AudioEncoderSettings> audioEncoderCache, string[] audioEncoderNames, Action action) {
         //We do one by one because it's possible that some have 
         //been deleted as we were polling
         Appliance.CommandStatus status = Appliance.CommandStatus.OK;

         audioEncoderCache.Clear();
         audioEncoderCache[this.NoAudioEncoder] = new Appliance.AudioEncoderSettings();//we must add none

         Appliance.AudioEncoderSettings settings = null;
         foreach (var name in audioEncoderNames) {
            if (name != this.NoAudioEncoder) {//in the event that the no-audio encoder was not added correctly to the list in the first place

               Appliance.CommandStatus localStatus = this.Appliance.GetAudioEncoderSettings(name, out settings);

               if (Appliance.CommandStatus.OK != localStatus) {
                  status = localStatus;
               } else {
                  audioEncoderCache[name] = settings;
                  if (action != null) {
                     action();
                  }
               }
            }
         }

         return status;
      }

      /// <summary>
      /// Function is meant to overcome an issue where DA CMND GET AUDIO_ENCODER_NAMES does not return noencoder, but does everything else
      /// This function will look to see if Noencoder is in the list, and if not, add it to it.
      /// </summary>
      /// <param name="applianceAudioEncoders"></param>
      /// <returns></returns>
      protected virtual Appliance.CommandStatus GetAdjustedAudioEncoderList(out string[] applianceAudioEncoders) {
         string[] applianceKeys = null;
         Appliance.CommandStatus status = this.appliance.GetAudioEncoderNames(out applianceKeys);

         // NotFound is treated like OK, so an appliance with no encoders still yields a list
         // holding the none entry.
         if (Appliance.CommandStatus.OK == status || status == Appliance.CommandStatus.NotFound) {
            List<string> adjustedList = new List<string>();

            if (applianceKeys != null) {
               adjustedList.AddRange(applianceKeys);
            }

            adjustedList.Sort();
            // The appliance names are sorted first, and NoAudioEncoder is then placed at index 0
            // without checking them, so it always heads the array.
            adjustedList.Insert(0, this.NoAudioEncoder);
            applianceAudioEncoders = adjustedList.ToArray();
         } else {
            // On any other status the raw result is passed through unchanged and may be null.
            applianceAudioEncoders = applianceKeys;
         }
         return status;
      }

      /// <summary>
      /// Copies the delegate into a local first, so an unsubscribe between the null check and the
      /// call cannot leave a null delegate to invoke.
      /// </summary>
      protected virtual void RaiseAudioEncoderListChanged(EventArgs args) {
         var localEvent = this.AudioEncoderListChanged;
         if (localEvent != null) {
            localEvent(this, args);
         }
      }

      public Dictionary<string, Appliance.AudioTrackSettings> AudioTrackCache {
         get {
            return this.audioTrackCache;
         }
         // Raises the event only when a different dictionary instance is assigned; assigning the
         // same reference does nothing.
         set {
            if (this.audioTrackCache != value) {
               this.audioTrackCache = value;
               this.RaiseAudioTrackListChanged(new EventArgs());
            }
         }
      }

      public Dictionary<int, string> AudioOutputCache {
         get {
            return this.audioOutputCache;
         }
         // Like AudioTrackCache, it notifies only when a different dictionary instance is
         // assigned.
         set {
            if (this.audioOutputCache != value) {
               this.audioOutputCache = value;
               this.RaiseAudioOutputListChanged(new EventArgs());
            }
         }
      }

      /// <summary>
      /// Passes null as the second creation argument and, unlike CreateAudioEncoder, checks no
      /// capability first. The track is cached and the event raised only when reading its settings
      /// back also succeeds.
      /// </summary>
      public virtual Appliance.CommandStatus CreateAudioTrack(string audioTrackName) {
         Appliance.CommandStatus status = this.Appliance.CreateAudioTrack(audioTrackName, null);
         if (Appliance.CommandStatus.OK == status) {
            Appliance.AudioTrackSettings settings = null;
            status = this.Appliance.GetAudioTrackSettings(audioTrackName, out settings);
            if (Appliance.CommandStatus.OK == status) {
               this.audioTrackCache[audioTrackName] = settings;
               this.RaiseAudioTrackListChanged(new EventArgs());
            }
         }

         return status;
      }

   }
}
