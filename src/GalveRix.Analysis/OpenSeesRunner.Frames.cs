using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
		/// <summary>
		/// Turns an OpenSees output token into numbers. Values written with 20 decimals can run
		/// together with no separator ("-0.12345678901234567890-0.98765432109876543210"); such a
		/// token is split into its numbers. Anything else that does not parse throws.
		/// </summary>
		internal static IEnumerable<double> Number(string token)
		{
				// Ordinary tokens parse here and never reach the regex.
				if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double single))
						return [single];
				MatchCollection runs = Regex.Matches(token, @"-?\d*\.\d{20}");
				// The runs must rebuild the whole token, so text with stray characters is rejected
				// instead of partly read.
				if (runs.Count > 1 && string.Concat(runs.Select(m => m.Value)) == token)
						return runs.Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
				throw new FormatException($"The value '{token}' could not be read: the analysis has probably diverged (with an explicit integrator, use more sub-steps: the step must be below Tmin/π).");
		}

		/// <summary>
		/// Pads with zeros up to n; an array already long enough is returned as is, neither copied
		/// nor cut.
		/// </summary>
		static double[] Pad(double[] v, int n) => v.Length < n ? [.. v, .. new double[n - v.Length]] : v;

		/// <summary>
		/// 6 significant digits, the precision we use in the results.
		/// </summary>
		internal static double Sig(double x)
		{
				// Zero, NaN and infinities pass through unchanged, since Log10 would give
				// -infinity or NaN for them.
				if (x == 0 || !double.IsFinite(x)) return x;
				// Decimal places that keep 6 significant digits: 1234.5678 has floor(log10) = 3,
				// so 2 places, giving 1234.57.
				int digits = 5 - (int)Math.Floor(Math.Log10(Math.Abs(x)));
				// 12345678 gives -2, so it is rounded to hundreds: 12345700.
				if (digits < 0)
				{
						// Math.Round takes no negative digit count: round to a power of ten instead
						double scale = Math.Pow(10, -digits);
						return Math.Round(x / scale) * scale;
				}
				// Math.Round accepts at most 15 places, so values below 1e-10 keep fewer than 6
				// significant digits. Midpoints round to even.
				return Math.Round(x, Math.Min(15, digits));
		}

		// One frame per step: label, time, step, "u"/"r" (3 translations and 3 rotations per
		// node, in the output node order), "elements" (per member values and beam end forces)
		// and "reactions".
		static JsonArray BuildFrames(Plan plan, List<int> frameSteps, Dictionary<int, Dictionary<int, double[]>> u, Dictionary<int, Dictionary<int, double[]>> reactions, Dictionary<int, Dictionary<int, (double, double)>> strain, Dictionary<int, Dictionary<int, double[]>> forces, Func<int, string> label, Func<int, double> time)
		{
				int ndf = plan.Ndf;
				var frames = new JsonArray();
				foreach (int s in frameSteps)
				{
						var frame = new JsonObject
						{
								["label"] = label(s),
								["time"] = time(s),
								["step"] = s,
								["u"] = new JsonArray(),
								["r"] = new JsonArray()
						};
						var uArr = (JsonArray)frame["u"]!;
						var rArr = (JsonArray)frame["r"]!;
						// A node with no value this step reports zeros.
						var zeros = new double[ndf];
						var df = u.GetValueOrDefault(s) ?? [];
						foreach (int id in plan.NodeIds)
						{
								// Padding to 6 makes a short vector read zero for the missing
								// components.
								var v = Pad(df.GetValueOrDefault(id) ?? zeros, 6);
								for (int i = 0; i < 3; i++) uArr.Add(Sig(v[i]));
								for (int i = 3; i < 6; i++) rArr.Add(Sig(v[i]));
						}
						// extra output nodes: values interpolated from the mesh nodes listed in the plan
						foreach (int id in plan.OutputNodeIds.Skip(plan.NodeIds.Count))
						{
								var val = new double[6];
								// The Skip relies on OutputNodeIds starting with NodeIds in the
								// same order. Interp must hold every extra id, or this lookup
								// throws.
								foreach (var (fromId, c) in plan.Interp[id])
								{
										var fv = df.GetValueOrDefault(fromId);
										// A source node with no value this step adds nothing, and
										// the weights are not rescaled.
										if (fv != null)
												for (int i = 0; i < Math.Min(6, fv.Length); i++) val[i] += c * fv[i];
								}
								for (int i = 0; i < 3; i++) uArr.Add(Sig(val[i]));
								for (int i = 3; i < 6; i++) rArr.Add(Sig(val[i]));
						}
						// results by member: the peak stress goes to vm and s1, s3 stays zero,
						// the peak strain goes to ev; beams also get their end forces
						var elements = new JsonArray();
						var vmArr = new JsonArray();
						var s1Arr = new JsonArray();
						var s3Arr = new JsonArray();
						var evArr = new JsonArray();
						var beams = new JsonArray();
						var strainByEid = strain.GetValueOrDefault(s) ?? [];
						var forcesByEid = forces.GetValueOrDefault(s) ?? [];
						foreach (var m in plan.Members)
						{
								elements.Add(m.Id);
								// Item1 is the strain and Item2 the stress. Members with no record
								// get 0, keeping every array aligned with id.
								bool has = strainByEid.TryGetValue(m.Id, out var e);
								vmArr.Add(has ? Sig(e.Item2) : 0);
								s1Arr.Add(has ? Sig(e.Item2) : 0);
								s3Arr.Add(0.0);
								evArr.Add(has ? Sig(e.Item1) : 0);
								// beam end forces, 6 values per end (Fx,Fy,Fz,Mx,My,Mz); end 1 is
								// reported with reversed sign
								if (m.Kind == "Beam" && forcesByEid.TryGetValue(m.Id, out var f) && f.Length >= 12)
								{
										var o = new JsonArray();
										for (int end = 0; end < 2; end++)
												for (int c = 0; c < 6; c++) o.Add(Sig((end == 0 ? -1 : 1) * f[end * 6 + c]));
										beams.Add(new JsonObject { ["id"] = m.Id, ["f"] = o });
								}
						}
						if (plan.MergedBeams.Count > 0) MergedBeamForces(plan, forcesByEid, beams);

						frame["elements"] = new JsonObject
						{
								["id"] = elements,
								["vm"] = vmArr,
								["s1"] = s1Arr,
								["s3"] = s3Arr,
								["ev"] = evArr,
								["beams"] = beams,
								["bars"] = new JsonArray()
						};
						var react = new JsonArray();
						// Only nodes with a reaction record this step appear.
						foreach (var (id, r) in reactions.GetValueOrDefault(s) ?? [])
						{
								var v = Pad(r, 6);
								react.Add(new JsonObject { ["node"] = id, ["f"] = new JsonArray(v[0], v[1], v[2]), ["m"] = new JsonArray(v[3], v[4], v[5]) });
						}
						frame["reactions"] = react;
						frames.Add(frame);
				}
				return frames;
		}
}
