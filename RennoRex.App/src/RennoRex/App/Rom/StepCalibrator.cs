using RennoRex.Boards.Lair;
using RennoRex.Vdp;

namespace RennoRex.App.Rom;

/// <summary>
/// The end of a step as it plays: the step table gives a length, and the video shows where the animation
/// really stops. Every step is matched against the table's next entries and the strong cuts (sharp changes
/// between neighbouring frames) found after its start; failing both, a stretch prior estimates the end.
/// </summary>
public static class StepCalibrator
{
   public const double MinRatio = 0.85, MaxRatio = 1.45; // played/table, with margin
   public const double StretchMargin = 0.15, StretchRatioBand = 0.15;
   public const double StretchCutMin = 30d;
   public const double InteractiveStretchRatio = 1.06;
   public const float CutMin = 24f, CutContrast = 2.6f;
   public const int DeathTailHead = 32, DeathTailTolerance = 3;

   /// <summary>Steps before this frame are left out of the calibration.</summary>
   public const int FirstSceneFrame = 1000;

   public sealed record Progress(int Done, int Total, long PicturesDecoded);

   public static StepCalibration Generate(GameProfile game, byte[] rom, RennoRex.Video.IFrameSource video,
      FrameMap map, string discKey, Action<Progress>? progress = null, Func<bool>? cancel = null)
   {
      var steps = StepTable.Decode(game, rom);
      var skip = game.Name == "ace" ? StepCalibration.AceTickSkip : StepCalibration.LairTickSkip; // the decode's fill skip
      var scanner = new PictureScanner(video);

      // Steps from the first scene frame on, without duplicates and at least 3 frames long
      var seen = new HashSet<(int, int, int, int, int)>();
      var candidates = new List<StepInfo>();
      foreach (var s in steps)
         if (s.Frame >= FirstSceneFrame
             && seen.Add((s.Frame, s.Length, s.Entries, (int)s.Head0, (int)s.Timeout))
             && s.Length >= 3)
            candidates.Add(s);
      candidates.Sort((a, b) => a.Frame.CompareTo(b.Frame));

      var windows = new List<(int f0, int f1)>();
      foreach (var s in candidates)
      {
         var f0 = map.ToFile(s.Frame);
         if (f0 < 0 || f0 >= video.Info.FrameCount) continue;
         // The window opens one frame early because StartSkipOf reads the diff before the start.
         // It closes 12 frames past the longest accepted length. For example, Length 30 with skip
         // 16/15.5 plays about 30.97 frames, 30.97 / 0.85 rounds up to 37, and the window ends at
         // f0 + 49.
         windows.Add((f0 - 1, f0 + (int)Math.Ceiling(s.Length * skip / MinRatio) + 12));
      }
      windows.Sort();
      var merged = new List<(int f0, int f1)>();
      foreach (var w in windows)
         if (merged.Count > 0 && w.f0 <= merged[^1].f1 + 8)
            merged[^1] = (merged[^1].f0, Math.Max(merged[^1].f1, w.f1));
         else merged.Add(w);

      // Both ends are inclusive. Progress is reported in thousandths, and Max(1, total) covers an
      // empty list.
      long total = merged.Sum(m => (long)m.f1 - m.f0 + 1), done = 0;
      foreach (var (f0, f1) in merged)
      {
         if (cancel?.Invoke() == true) break;
         scanner.Scan(f0, f1, cancel);
         done += f1 - f0 + 1;
         progress?.Invoke(new(
            (int)Math.Min(int.MaxValue, done * 1000 / Math.Max(1, total)), FirstSceneFrame, scanner.Decoded));
      }

      var list = new List<StepCalibEntry>();
      foreach (var s in candidates)
      {
         var f0 = map.ToFile(s.Frame);
         if (f0 < 0 || f0 >= video.Info.FrameCount) continue;
         var e = Calibrate(s, steps, f0, skip, map, scanner);
         if (e is not null) list.Add(e with {StartSkip = StartSkipOf(scanner, f0)});
      }
      return new StepCalibration(game.Name, discKey,
         game.Name == "ace" ? list : AgreeOnDeathTails(list, (e, pictures) =>
            HasCutNear(scanner, map.ToFile(e.Frame) + pictures)));
   }

   /// <summary>Death tails (head 32, no entries) share one played length: when at least 8 exist and
   /// a cluster of lengths within 3 of each other holds at least 2/5 of them, its median becomes the
   /// agreed length, and every longer tail whose cut is seen there (`cutAt`; with none, every tail)
   /// is shortened to it.</summary>
   public static List<StepCalibEntry> AgreeOnDeathTails(
      List<StepCalibEntry> entries, Func<StepCalibEntry, int, bool>? cutAt = null)
   {
      var tail = entries.Where(e => e.Head0 == DeathTailHead && e.Entries == 0).ToList();
      if (tail.Count < 8) return entries;
      int agreed = -1;
      // Candidate lengths are tried in ascending order, and the first cluster that qualifies wins,
      // so the shortest qualifying cluster decides.
      foreach (var p in tail.Select(e => e.Pictures).Distinct().OrderBy(p => p))
      {
         var cluster = tail.Where(e => Math.Abs(e.Pictures - p) <= 3).Select(e => e.Pictures).OrderBy(x => x)
            .ToList();
         // This is the integer form of "cluster below 2/5 of the tails". With 10 tails a cluster
         // needs at least 4.
         if (cluster.Count * 5 < tail.Count * 2) continue; // fewer than 2/5 of the tails
         // The middle element, which is the upper median when the count is even.
         agreed = cluster[cluster.Count / 2];
         break;
      }
      if (agreed < 0) return entries;
      for (int i = 0; i < entries.Count; i++)
      {
         var e = entries[i];
         // Only tails more than 3 pictures longer than the agreed length are shortened. Shorter
         // tails are left as they are.
         if (e.Head0 == DeathTailHead && e.Entries == 0 && e.Pictures - agreed > 3
             && (cutAt == null || cutAt(e, agreed)))
            entries[i] = e with {Pictures = agreed, Source = EndSource.Cut, CutOffset = 0};
      }
      return entries;
   }

   /// <summary>Did the player show a cut ending within 2 frames of this picture count?</summary>
   public static bool HasCutNear(PictureScanner sc, int end)
   {
      for (int o = -2; o <= 2; o++)
      {
         var d = sc.Diff(end + o);
         // A plain threshold with no contrast test, because this only confirms a length already
         // agreed.
         if (!float.IsNaN(d) && d >= 15) return true;
      }
      return false;
   }

   /// <summary>Contrast-filtered cut candidates across a window from the step start: the absolute floor
   /// plus the local bar against the median of the neighbouring frames, and a local maximum.</summary>
   public static List<(int pictures, float diff)> StrongCuts(PictureScanner sc, int f0, int count)
   {
      var cuts = new List<(int, float)>();
      for (int p = 3; p <= count; p++)
      {
         int f = f0 + p;
         var d = sc.Diff(f);
         if (float.IsNaN(d) || d < CutMin) continue;
         var locals = new List<float>(16);
         for (int o = -8; o <= 8; o++) { if (o == 0) continue; var v = sc.Diff(f + o); if (!float.IsNaN(v)) locals.Add(v); }
         // With fewer than 4 scanned neighbours the local median means little, so the candidate is
         // skipped.
         if (locals.Count < 4) continue;
         locals.Sort(); float local = locals[locals.Count / 2];
         // The local median is floored at 4 so a very still stretch does not lower the bar. With a
         // local median of 10, a cut needs at least 26.
         if (d < CutContrast * Math.Max(local, 4)) continue;
         bool strict = true;
         // Equal neighbours do not disqualify a frame, so a flat peak can yield several cuts.
         for (int o = -2; o <= 2; o++) if (o != 0 && sc.Diff(f + o) > d) strict = false;
         if (strict) cuts.Add((p, d));
      }
      return cuts;
   }

   /// <summary>The frames the player holds at the beginning of the step's animation: 1 when the start
   /// and the frame before it are still and the next frame moves, else 0.</summary>
   public static int StartSkipOf(PictureScanner sc, int f0)
   {
      var d = sc.Diff(f0);
      var before = sc.Diff(f0 - 1);
      var after = sc.Diff(f0 + 1);
      if (float.IsNaN(d) || float.IsNaN(before) || float.IsNaN(after)) return 0;
      return after >= 15 && d < 8 && before < 8 ? 1 : 0;
   }

   /// <summary>Cuts above the stretch floor that are a local maximum, without the contrast test.</summary>
   static List<(int pictures, float diff)> PlainCuts(PictureScanner sc, int f0, int count)
   {
      var cuts = new List<(int, float)>();
      for (int p = 3; p <= count; p++)
      {
         int f = f0 + p;
         var d = sc.Diff(f);
         if (float.IsNaN(d) || d < StretchCutMin) continue;
         bool strict = true;
         for (int o = -2; o <= 2; o++) if (o != 0 && sc.Diff(f + o) > d) strict = false;
         if (strict) cuts.Add((p, d));
      }
      return cuts;
   }

   /// <summary>The played end per picture count: the table's where a cut lands there, else the nearest
   /// contrast-filtered cut, else the stretch prior.</summary>
   static StepCalibEntry? Calibrate(StepInfo s, List<StepInfo> all, int f0, double skip, FrameMap map, PictureScanner sc)
   {
      double played = s.Length * skip;
      // Accepted picture counts. For 30.97 played frames, minP is ceil(21.36) = 22 and maxP is
      // floor(36.43) = 36.
      int minP = (int)Math.Ceiling(played / MaxRatio), maxP = (int)Math.Floor(played / MinRatio);
      int win = (int)Math.Ceiling(played / MinRatio) + 8;
      var cuts = StrongCuts(sc, f0, win);
      // Failure steps are expected to stretch less than other steps.
      var prior = s.IsFailure ? 1.10 : 1.22;
      int BestTable()
      {
         int bt = -1; double bd = double.MaxValue;
         foreach (var x in all)
         {
            // Only later steps of the same scene are candidates, since their start bounds where
            // this step can end.
            if (x.Scene != s.Scene || x.Frame <= s.Frame) continue;
            int p = map.ToFile(x.Frame) - f0;
            if (p < minP || p > maxP) continue;
            // Lower is better: the distance of the played/table ratio from the prior, less 0.1
            // when a strong cut lies within 3 pictures of the candidate.
            var m = Math.Abs(played / p - prior) - (cuts.Any(c => Math.Abs(c.pictures - p) <= 3) ? 0.1 : 0);
            if (m < bd) { bd = m; bt = p; }
         }
         return bt;
      }
      int bestTable = BestTable();
      if (bestTable > 0)
      {
         var near = cuts.Where(x => Math.Abs(x.pictures - bestTable) <= 3 && x.pictures >= minP
                                    && x.pictures <= maxP).OrderByDescending(x => x.diff).ToList();
         int end = near.Count > 0 ? near[0].pictures : bestTable;
         // The matched end plays too fast for the prior: a strong cut earlier, within the prior's band,
         // wins.
         if (played / end < prior - 0.15)
         {
            var fast = cuts.Concat(PlainCuts(sc, f0, end)).Where(x =>
                  x.pictures >= minP && x.pictures < end && x.diff >= StretchCutMin
                  && Math.Abs(played / x.pictures - prior) <= 0.15)
               .OrderByDescending(x => x.diff).ToList();
            if (fast.Count > 0)
               return new(s.Frame, s.Length, s.Entries, (int)s.Head0, (int)s.Timeout, fast[0].pictures, EndSource.Cut, 0, 0);
         }
         // An interactive step without a cut at its table end keeps the prior's length.
         if (s.Entries > 0 && near.Count == 0 && played / end < InteractiveStretchRatio)
            return new(s.Frame, s.Length, s.Entries, (int)s.Head0, (int)s.Timeout,
               Math.Max(1, (int)Math.Round(played / prior)), EndSource.Prior, 0, 0);
         return near.Count > 0
            ? new(s.Frame, s.Length, s.Entries, (int)s.Head0, (int)s.Timeout, end, EndSource.TableAndCut, end - bestTable, 0)
            : new(s.Frame, s.Length, s.Entries, (int)s.Head0, (int)s.Timeout, end, EndSource.Table, 0, 0);
      }
      // No table pairing: the strongest cut in range, else the stretch prior.
      var far = cuts.Where(x => x.pictures >= minP && x.pictures <= maxP).ToList();
      if (far.Count > 0)
         return new(s.Frame, s.Length, s.Entries, (int)s.Head0, (int)s.Timeout,
            far.OrderByDescending(x => x.diff).First().pictures, EndSource.Cut, 0, 0);
      return new(s.Frame, s.Length, s.Entries, (int)s.Head0, (int)s.Timeout, Math.Max(1, (int)Math.Round(played / prior)), EndSource.Prior, 0, 0);
   }
}

/// <summary>
/// Holds small forward steps (1 to 6 frames) back before showing them: a held step is shown once it is
/// confirmed by time or by the next small step, and dropped when a large jump follows it.
/// </summary>
public sealed class StepHoldBack(Action<int> show)
{
   public bool Enabled {get; set;} = true;
   // JumpOnly: a held step is dropped only when the next target jumps at least JumpMin frames past it.
   public const int JumpMin = 20;
   public const int MaxStep = 6;
   public const double HoldSeconds = 0.12, FlightHoldSeconds = 0.05;
   public bool JumpOnly {get; set;}

   /// <summary>
   /// int.MinValue means nothing has been shown yet, so the first target is always shown at once. A
   /// pending value of -1 means nothing is held.
   /// </summary>
   int shown = int.MinValue, pending = -1;
   double pendingSince;
   public int Dropped {get; private set;}

   /// <summary>Returns true when the target is being held for confirmation.</summary>
   public bool Offer(int target, double now)
   {
      if (!Enabled) {Show(target); pending = -1; return false;}
      if (JumpOnly)
      {
         if (pending >= 0)
         {
            // In JumpOnly mode the size of a step is measured from the last shown frame, not from
            // the held one.
            if (target - pending >= JumpMin) {Dropped++; pending = -1; Show(target); return false;}
            Show(pending); pending = -1;
         }
         int delta = target - shown;
         if (shown != int.MinValue && delta >= 1 && delta <= MaxStep)
         {pending = target; pendingSince = now; return true;}
         Show(target);
         return false;
      }
      // Here small steps chain. The next small step confirms the held one and takes its place.
      int basis = pending >= 0 ? pending : shown;
      int d = target - basis;
      if (shown != int.MinValue && d >= 1 && d <= MaxStep)
      {
         if (pending >= 0) Show(pending);
         pending = target; pendingSince = now;
         return true;
      }
      // A backward, zero or large move drops the held step without showing it.
      if (pending >= 0) {Dropped++; pending = -1;}
      Show(target);
      return false;
   }

   public void Poll(double now)
   {
      // JumpOnly holds for a shorter time before showing.
      if (pending >= 0 && now - pendingSince >= (JumpOnly ? FlightHoldSeconds : HoldSeconds))
      {Show(pending); pending = -1;}
   }

   void Show(int frame) {shown = frame; show(frame);}
}

/// <summary>
/// A step's calibrated end against the frame actually shown. BySearch: the end was found by searching
/// while playing.
/// </summary>
public readonly record struct StepEnd(
   StepCalibEntry Entry, int EndFile, int ShownFile, bool BySearch, int Counter = -1,
   double Scale = 1)
{
   /// <summary>Frames shown past the calibrated end. Negative: shown before it.</summary>
   public int Error => ShownFile - (EndFile - 1);
}
