namespace ElbeBex.Processing;

public static partial class Dewarper
{
	/// <summary>
	/// Statt des Roh-Randwertes wird eine Kurve angepasst, deren Fehlpunkte raus duerfen.
	/// Grad 2 ab 8 Kandidaten, sonst 1, notfalls 0. Samples mit Residual
	/// <= Min(1.5*hc, Max(0.8*hc, 2.5*Median)) bilden die Kurve; ausserhalb des Stuetzbereichs
	/// wird sie konstant fortgesetzt.
	/// </summary>
	private static (List<TLine> kand, Func<double, double> fr) MarginFit(List<TLine> cand, Func<TLine, double> x, double hc)
	{
		// Samples rejected in one round are tested again against the next curve, because the inlier
		// filter runs over the full candidate list and not the current subset.
		var kand = cand.ToList();
		Poly fp = null;
		// At most five refit rounds, and only while three or more samples remain.
		for (int run = 0; run < 5 && kand.Count >= 3; run++)
		{
			var p = kand.Count >= 8 ? 2 : 1;
			// If the degree 1 or 2 fit returns null, a constant fit is tried; if that also fails
			// the loop stops.
			fp = PolyFit(kand.Select(L => L.T).ToArray(), kand.Select(x).ToArray(), p)
			     ?? PolyFit(kand.Select(L => L.T).ToArray(), kand.Select(x).ToArray(), 0);
			if (fp == null) break;
			var pp = fp;
			// Example: hc = 10 and median residual 2 give Max(8, 5) = 8, then Min(15, 8) = 8. The
			// threshold therefore always stays between 0.8 hc and 1.5 hc.
			var thr = Math.Min(1.5 * hc, Math.Max(0.8 * hc, 2.5 * Median(kand.Select(L => Math.Abs(x(L) - pp.Val(L.T))).ToArray())));
			var inliers = cand.Where(L => Math.Abs(x(L) - pp.Val(L.T)) <= thr).ToList();
			// Stop once a round keeps exactly the same samples, since refitting would give the
			// same curve.
			if (inliers.Count == kand.Count && inliers.All(kand.Contains)) break;
			kand = inliers;
		}
		// Callers get a function that always returns NaN when no curve could be fitted or fewer
		// than three samples remain.
		if (fp == null || kand.Count < 3) return (kand, _ => double.NaN);
		var tMin = kand.Min(L => L.T); var tMax = kand.Max(L => L.T); var fpFin = fp;
		// Clamping t to the span of the kept samples makes the curve constant outside it, so a
		// parabola cannot run away beyond its data.
		return (kand, t => fpFin.Val(Math.Clamp(t, tMin, tMax)));
	}

	/// <summary>
	/// Lage von y im Zwischenraum zwischen bot und top, 0..1. Der Uebergang ist auf ein Band
	/// um die Mitte des Zwischenraums beschraenkt.
	/// </summary>
	private static double GapT(double y, double bot, double top, double diff, double hc)
	{
		var tot = top - bot;
		// When the gap has zero or negative height the result is a hard step at top.
		if (tot <= 1e-6) return y >= top ? 1 : 0;
		// The transition band is never wider than the gap itself. Inside the gap it is at least
		// LinePlateau * hc wide, and also at least 2 * diff + 2.
		var m = Math.Min(tot, Math.Max(LinePlateau * hc, 2 * diff + 2));
		var ti = (bot + top) / 2 - m / 2;
		// Values below the centred band give 0 and values above it give 1.
		return Math.Clamp((y - ti) / m, 0, 1);
	}

	/// <summary>
	/// Lines are expected sorted by T, because only adjacent pairs are checked for overlap.
	/// </summary>
	private static (double[] oben, double[] unten) Bands(List<TLine> ls)
	{
		var oben = ls.Select(L => L.T - L.Up).ToArray();
		var unten = ls.Select(L => L.T + L.Down).ToArray();
		for (int i = 1; i < ls.Count; i++)
			if (oben[i] < unten[i - 1])
			{
				// Ueberlappung: gemeinsame Grenze zwischen den beiden Grundlinien
				var cut = double.IsNaN(ls[i].UpCore) ? ls[i].Up : ls[i].UpCore;
				var bez = Math.Min(unten[i - 1], ls[i].T - cut);
				// The shared border is kept at least one pixel away from both baselines.
				var lo = ls[i - 1].T + 1; var hi = ls[i].T - 1;
				// If the baselines are less than two pixels apart no such range exists, so the
				// midpoint is used.
				bez = lo <= hi ? Math.Clamp(bez, lo, hi) : (ls[i - 1].T + ls[i].T) / 2;
				unten[i - 1] = bez; oben[i] = bez;
			}
		return (oben, unten);
	}

	/// <summary>
	/// Verbindet Zeilenstuecke, deren Grundlinien sich ueber die Luecke hinweg fortsetzen.
	/// </summary>
	private static List<TLine> JoinPieces(List<TLine> lines, int nG, double hc)
	{
		// First and Last return -1 for a line with no baseline value at all.
		int First(TLine L) => Array.FindIndex(L.B, v => !double.IsNaN(v));
		int Last(TLine L) => Array.FindLastIndex(L.B, v => !double.IsNaN(v));
		double Slope(TLine L, int t, int w)
		{
			int n = 0; double s = 0;
			for (int t2 = Math.Max(t, 0); t2 < w && t2 + 1 < L.B.Length; t2++)
				if (!double.IsNaN(L.B[t2]) && !double.IsNaN(L.B[t2 + 1])) { s += L.B[t2 + 1] - L.B[t2]; n++; }
			return n > 0 ? s / n : 0;
		}
		bool run = true;
		while (run)
		{
			run = false;
			// Lines are visited in order of where their baselines end. After each join the pass
			// restarts from the beginning, since lines has been changed and the ordering is no
			// longer valid.
			foreach (var L in lines.OrderBy(Last).ToList())
			{
				var w = Last(L); var slope = Slope(L, w - 6, w);
				TLine bi = null; var bs = double.MaxValue;
				foreach (var M in lines)
				{
					if (M == L) continue;
					var M0 = First(M);
					// The candidate must start at or after column w. Its start may be at most 15
					// hc away in pixels, where a column index times GS gives pixels.
					if (M0 <= w - 1 || (M0 - w) * GS > 15 * hc) continue;
					var sm = Slope(M, M0, M0 + 6);
					var pred = L.B[w] + slope * (M0 - w);
					var pm = M.B[M0] - sm * (M0 - w);
					// The mismatch is checked in both directions: L's end projected forward and
					// M's start projected backward, then averaged.
					var chk = (Math.Abs(M.B[M0] - pred) + Math.Abs(L.B[w] - pm)) / 2;
					// nahe Paare: fester Grenzwert; weiter auseinander waechst er mit dem Abstand
					var lim = M.X0 - L.X1 <= 3 * hc ? 0.9 * hc : 0.45 * hc + 0.015 * (M0 - w) * GS;
					// For close pairs a plain height difference is also accepted, because slopes
					// over a few columns are unreliable.
					if (M.X0 - L.X1 <= 3 * hc) chk = Math.Min(chk, Math.Abs(M.B[M0] - L.B[w]));
					if (chk < lim && chk < bs) { bs = chk; bi = M; }
				}
				if (bi == null) continue;
				for (int t = 0; t < nG; t++)
					if (double.IsNaN(L.B[t])) L.B[t] = bi.B[t];
				L.C.AddRange(bi.C); L.X0 = Math.Min(L.X0, bi.X0); L.X1 = Math.Max(L.X1, bi.X1);
				lines.Remove(bi); run = true; break;
			}
		}
		return lines;
	}

	/// <summary>
	/// Entfernt an beiden Enden einer Zeile abgesetzte Gruppen, die schmaler als 0.6 hc sind.
	/// </summary>
	private static List<Comp> DropEndMarks(List<Comp> cs, double hc)
	{
		var o = cs.OrderBy(c => c.X).ToList();
		// Lines with fewer than four components are returned unchanged, only sorted by X.
		if (o.Count < 4) return o;
		int Wd(List<Comp> g) => g.Max(c => c.X + c.W) - g.Min(c => c.X);
		var groups = new List<List<Comp>> { new() { o[0] } };
		int end = o[0].X + o[0].W;
		for (int i = 1; i < o.Count; i++)
		{
			// A horizontal gap of more than 1.2 hc starts a new group.
			if (o[i].X - end > 1.2 * hc) groups.Add(new());
			groups[^1].Add(o[i]);
			end = Math.Max(end, o[i].X + o[i].W);
		}
		while (groups.Count > 1 && Wd(groups[0]) < 0.6 * hc) groups.RemoveAt(0);
		while (groups.Count > 1 && Wd(groups[^1]) < 0.6 * hc) groups.RemoveAt(groups.Count - 1);
		return groups.SelectMany(g => g).ToList();
	}

	/// <summary>
	/// Verlaengert Textzeilen an beiden Enden um freie Glyphen, ausgehend von einer Geraden durch
	/// die Grundpunkte der letzten acht Glyphen.
	/// </summary>
	private static bool TraceEnds(List<TLine> lines, List<Comp> comps, double hc)
	{
		var used = new HashSet<Comp>(lines.SelectMany(L => L.C));
		// The same free list is shared by every line and both directions, so a glyph can be
		// attached to only one line.
		var free = comps.Where(c => !used.Contains(c)).ToList();
		bool any = false;
		foreach (var L in lines.Where(L => !L.Graphic))
		{
			var sorted = L.C.OrderBy(c => c.Cx).ToList();
			for (int dir = -1; dir <= 1; dir += 2)
			{
				var endComps = (dir < 0 ? sorted.Take(8) : sorted.Skip(Math.Max(0, sorted.Count - 8))).ToList();
				var medB = Median(endComps.Select(c => (double)c.Bottom).ToArray());
				// End glyphs whose bottoms lie far from the median, such as descenders or marks,
				// are left out of the line fit.
				var pts = endComps.Where(c => Math.Abs(c.Bottom - medB) <= LinePlateau * hc)
				                  .Select(c => ((double)c.Cx, (double)c.Bottom)).ToList();
				if (pts.Count < 3) continue;
				var mx = pts.Average(p => p.Item1); var my = pts.Average(p => p.Item2);
				var sxx = pts.Sum(p => (p.Item1 - mx) * (p.Item1 - mx));
				var slope = sxx > 0 ? Math.Clamp(pts.Sum(p => (p.Item1 - mx) * (p.Item2 - my)) / sxx, -0.6, 0.6) : 0;
				var start = dir < 0 ? pts.MinBy(p => p.Item1) : pts.MaxBy(p => p.Item1);
				double edge = dir < 0 ? sorted.Min(c => c.X) : sorted.Max(c => c.X + c.W);
				var got = TraceFrom(start.Item1, my + slope * (start.Item1 - mx), slope, edge, dir, free, hc, out _);
				if (got.Count > 0) { L.C.AddRange(got); any = true; }
			}
		}
		return any;
	}

	/// <summary>
	/// Saugt von (curX, curY) aus in Richtung dir freie Glyphen an, die zur fortgefuehrten
	/// Grundlinie passen; die Steigung wird mit jedem passenden Glyph nachgefuehrt.
	/// </summary>
	private static List<Comp> TraceFrom(double curX, double curY, double slope, double edge, int dir, List<Comp> free, double hc, out List<(double, double)> basePts)
	{
		var taken = new List<Comp>();
		basePts = new List<(double, double)>();
		// The 200-step cap bounds the loop. Each step also removes one glyph from free.
		for (int step = 0; step < 200; step++)
		{
			Comp best = null; var bestCost = double.MaxValue;
			foreach (var c in free)
			{
				double gap = dir < 0 ? edge - (c.X + c.W) : c.X - edge;
				if (gap < -0.3 * hc || gap > 2.5 * hc) continue;
				if (dir < 0 ? c.Cx >= curX : c.Cx <= curX) continue;
				var baseY = curY + slope * (c.Cx - curX);
				var dB = c.Bottom - baseY;
				if (dB < -0.45 * hc || dB > 0.7 * hc || c.Y > baseY - LinePlateau * hc) continue;
				// Tall, narrow glyphs far from the edge, such as bars or rules, are skipped.
				if (c.W < 0.35 * hc && c.H > 1.2 * hc && gap > 1.2 * hc) continue;
				var cost = Math.Max(0, gap) / hc + 2.5 * Math.Abs(Math.Min(dB, LinePlateau * hc)) / hc
				           + (dB > LinePlateau * hc ? (dB - LinePlateau * hc) / hc : 0);
				if (cost < bestCost) { bestCost = cost; best = c; }
			}
			if (best == null) break;
			free.Remove(best);
			taken.Add(best);
			edge = dir < 0 ? Math.Min(edge, best.X) : Math.Max(edge, best.X + best.W);
			var expY = curY + slope * (best.Cx - curX);
			// Every accepted glyph widens edge, but only glyphs sitting on the baseline move the
			// trace point and the slope.
			if (best.Bottom - expY < LinePlateau * hc && best.Bottom - expY > -0.45 * hc)
			{
				var dx = best.Cx - curX;
				// The slope is updated only when the glyphs are at least hc apart, so a near
				// neighbour cannot produce a steep slope. The new value blends 60% old slope with
				// 40% new.
				if (Math.Abs(dx) >= hc) slope = Math.Clamp(0.6 * slope + 0.4 * (best.Bottom - curY) / dx, -0.6, 0.6);
				curX = best.Cx;
				curY = best.Bottom;
				basePts.Add((curX, curY));
			}
		}
		return taken;
	}

	/// <summary>
	/// Verlaengert zusammengefuehrte Zeilen an beiden Enden und traegt die Grundlinie entlang der
	/// gefundenen Grundpunkte in die bisher leeren Spalten ein.
	/// </summary>
	private static void TraceMergedEnds(List<TLine> merged, List<Comp> comps, int nG, double hc)
	{
		var used = new HashSet<Comp>(merged.SelectMany(L => L.C));
		var free = comps.Where(c => !used.Contains(c)).ToList();
		foreach (var L in merged.Where(L => !L.Graphic))
		{
			bool grown = false;
			for (int dir = -1; dir <= 1; dir += 2)
			{
				int g = dir < 0 ? Array.FindIndex(L.B, v => !double.IsNaN(v)) : Array.FindLastIndex(L.B, v => !double.IsNaN(v));
				if (g < 0) break;
				var xs = new List<double>(); var ys = new List<double>();
				for (int k = 0; k < 8; k++)
				{
					int t = g - dir * k;
					if (t >= 0 && t < nG && !double.IsNaN(L.B[t])) { xs.Add(t * GS); ys.Add(L.B[t]); }
				}
				if (xs.Count < 3) continue;
				double mx = xs.Average(), my = ys.Average(), sxx = 0, sxy = 0;
				for (int k = 0; k < xs.Count; k++)
				{
					sxx += (xs[k] - mx) * (xs[k] - mx);
					sxy += (xs[k] - mx) * (ys[k] - my);
				}
				var slope = sxx > 0 ? Math.Clamp(sxy / sxx, -0.6, 0.6) : 0;
				double gx = g * GS;
				var edge = dir < 0 ? Math.Min(L.X0, gx) : Math.Max(L.X1, gx);
				var got = TraceFrom(gx, L.B[g], slope, edge, dir, free, hc, out var pts);
				if (got.Count == 0) continue;
				L.C.AddRange(got);
				grown = true;
				if (dir < 0) L.X0 = Math.Min(L.X0, got.Min(c => c.X));
				else L.X1 = Math.Max(L.X1, got.Max(c => c.X + c.W));
				if (pts.Count == 0) continue;
				var px = pts.Select(p => p.Item1).Append(gx).OrderBy(v => v).ToArray();
				// px and py are sorted by the same key, so their entries stay paired.
				var py = pts.Append((gx, L.B[g])).OrderBy(p => p.Item1).Select(p => p.Item2).ToArray();
				double lo = px[0] - 0.5 * hc, hi = px[^1] + 0.5 * hc;
				for (int t = 0; t < nG; t++)
				{
					double tx = t * GS;
					// Only columns that are still empty, lie outward from g, and fall within 0.5
					// hc of the traced points are filled.
					if (tx < lo || tx > hi || !double.IsNaN(L.B[t])) continue;
					if (dir < 0 ? t >= g : t <= g) continue;
					L.B[t] = Interp1(tx, px, py);
					if (L.Long && L.Dy.Length == nG) L.Dy[t] = L.B[t] - L.T;
				}
			}
			if (grown && L.Long && L.Dy.Length == nG)
			{
				int first = Array.FindIndex(L.B, v => !double.IsNaN(v));
				int last = Array.FindLastIndex(L.B, v => !double.IsNaN(v));
				if (first >= 0) ExtendEnds(L, first, last, nG, null);
			}
		}
	}

	/// <summary>
	/// Grundlinienpunkte, die mehr als 0.4 hc vom zwischen den Nachbarzeilen interpolierten
	/// Versatz abweichen, werden durch diesen ersetzt.
	/// </summary>
	private static void NeighborCheck(List<TLine> merged, int nG, double hc)
	{
		var all = merged.Where(L => !L.Graphic || L.Long).OrderBy(L => L.T).ToList();
		// Neighbour values come from this copy, so a correction made on one line does not feed
		// into the checks of the lines next to it.
		var ors = all.Select(L => (double[])L.B.Clone()).ToArray(); // nur Originale gelten als Nachbarschaft
		double tol = 0.4 * hc; double maxGap = 8 * hc;
		for (int j = 0; j < all.Count; j++)
		{
			var L = all[j];
			// Long graphic lines act only as neighbours and are never corrected themselves.
			if (L.Graphic) continue;
			for (int y = 0; y < nG; y++)
			{
				if (double.IsNaN(ors[j][y])) continue;
				int up = -1, dn = -1;
				for (int j2 = j - 1; j2 >= 0; j2--) if (!double.IsNaN(ors[j2][y])) { up = j2; break; }
				for (int j2 = j + 1; j2 < all.Count; j2++) if (!double.IsNaN(ors[j2][y])) { dn = j2; break; }
				if (up < 0 || dn < 0 || L.T - all[up].T > maxGap || all[dn].T - L.T > maxGap) continue;
				double dU = ors[up][y] - all[up].T, dD = ors[dn][y] - all[dn].T;
				// Example: neighbours at T 100 and 140 and this line at 110 give frac 0.25.
				double frac = (L.T - all[up].T) / Math.Max(1e-6, all[dn].T - all[up].T);
				double exp = dU + (dD - dU) * frac;
				if (Math.Abs(ors[j][y] - L.T - exp) <= tol) continue;
				L.B[y] = L.T + exp;
				if (L.Long && L.Dy.Length == nG) L.Dy[y] = exp;
			}
		}
	}

	/// <summary>
	/// Setzt den Versatz einer Zeile ueber ihre Enden hinaus fort, indem er der Aenderung des
	/// Versatzes der Nachbarzeilen folgt.
	/// </summary>
	private static void FollowNeighborsBeyondEnds(List<TLine> merged, int nG, double hc)
	{
		var texts = merged.Where(L => !L.Graphic && L.Long && L.Dy.Length == nG).ToList();
		// Versatz der naechsten Nachbarzeilen ober- und unterhalb in Spalte t, auf Hoehe y interpoliert
		double? NeighborOffset(TLine L, int t, double y)
		{
			if (t < 0 || t >= nG) return null;
			TLine up = null, dn = null;
			foreach (var M in texts)
			{
				if (M == L || double.IsNaN(M.B[t])) continue;
				if (M.B[t] <= y)
				{
					if (y - M.B[t] <= 8 * hc && (up == null || M.B[t] > up.B[t])) up = M;
				}
				else if (M.B[t] - y <= 8 * hc && (dn == null || M.B[t] < dn.B[t])) dn = M;
			}
			if (up == null && dn == null) return null;
			if (up == null) return dn.B[t] - dn.T;
			if (dn == null) return up.B[t] - up.T;
			double dU = up.B[t] - up.T, dD = dn.B[t] - dn.T;
			double frac = (y - up.B[t]) / Math.Max(1e-6, dn.B[t] - up.B[t]);
			return dU + (dD - dU) * frac;
		}
		var origs = new Dictionary<TLine, double[]>();
		foreach (var L in texts)
		{
			var e = Array.FindIndex(L.B, v => !double.IsNaN(v));
			var x1 = Array.FindLastIndex(L.B, v => !double.IsNaN(v));
			if (e < 0) continue;
			var dy = (double[])L.Dy.Clone();
			var prev = NeighborOffset(L, e, L.B[e]);
			for (int i = e - 1; i >= 0 && prev.HasValue; i--)
			{
				// The height passed in is the absolute height reached so far, so the neighbours
				// are chosen at the continued position.
				var cur = NeighborOffset(L, i, L.T + dy[i + 1]);
				// Extension stops at the first column that has no neighbour within 8 hc.
				if (!cur.HasValue) break;
				dy[i] = dy[i + 1] + (cur.Value - prev.Value);
				prev = cur;
			}
			prev = NeighborOffset(L, x1, L.B[x1]);
			for (int i = x1 + 1; i < nG && prev.HasValue; i++)
			{
				var cur = NeighborOffset(L, i, L.T + dy[i - 1]);
				if (!cur.HasValue) break;
				dy[i] = dy[i - 1] + (cur.Value - prev.Value);
				prev = cur;
			}
			origs[L] = dy;
		}
		// Dy is assigned only after every line has been processed.
		foreach (var sp in origs) sp.Key.Dy = sp.Value;
	}
}
