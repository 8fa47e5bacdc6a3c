/*
 * Builds stylised fish meshes once per body shape and then re-poses their vertices each frame
 * along a spine curve supplied by the caller. Each builder fills a Form with vertices, each given
 * as a position on a unit-length spine plus offsets along, right and up, and Seal groups them into
 * stations by that spine position. Create pairs a cached Form with a new mesh, material and
 * optional lure flare. Redraw samples the spine once per station to build a local frame, places
 * every vertex in its station's frame, swings the jaw groups by the gape angles and reorders
 * triangles back to front for the first scene camera. A Form is shared by all bodies of its shape,
 * while each body owns its own pose and sort buffers.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace GojoSatoruMod.Dagon.Visuals;
using GojoSatoruMod.Visuals;

/// <summary>
/// A procedural fish built from cross-section rings along a unit-length
/// spine. Every vertex is posed inside the frame of its station, so a redraw
/// follows any spine curve, and the jaw groups turn about their station to
/// open the bite. Forms are built once per kind and shared by every fish.
/// </summary>
internal sealed class DagonFishBody
{
	/// <summary>
	/// Lure flare size as a fraction of body length. Create applies it with bodyLength, and Redraw
	/// applies it again with the current scale times Grow.
	/// </summary>
	private const float LureFlare = 0.22f;
	/// <summary>
	/// Vertex groups. Body vertices follow their station frame only, while the two jaw groups are
	/// also rotated in the along-up plane by the gape angles in Redraw.
	/// </summary>
	private const byte GroupBody = 0;
	private const byte GroupUpperJaw = 1;
	private const byte GroupLowerJaw = 2;

	/// <summary>
	/// Each is built on the first Create that needs it and reused by every later body; Piranha and
	/// Hunter both use piranhaForm.
	/// </summary>
	private static Form piranhaForm, serpentForm, isopodForm, sharkForm;

	/// <summary>
	/// Selects the Form and skin in Create. Hunter reuses the piranha Form, including its lure,
	/// with a different skin, and any value not listed falls back to Piranha.
	/// </summary>
	internal enum Kind
	{
		Piranha,
		Serpent,
		Isopod,
		Hunter,
		Shark,
	}

	/// <summary>
	/// Shark cross sections are this fraction as wide as they are tall; the rings, mouth, head and
	/// tail fan base all use it.
	/// </summary>
	private const float SharkWidthRatio = 0.8f;

	/// <summary>
	/// Shared by every body of this shape and only read after Seal.
	/// </summary>
	private readonly Form form;

	/// <summary>
	/// Body length in world units; Redraw multiplies it by Grow to get the factor applied to every
	/// Along, Right and Up offset.
	/// </summary>
	private readonly float scale;
	private GameObject host;
	private Mesh mesh;
	private Transform lure;

	// Pose scratch, allocated once.
	private readonly List<Vector3> scratch;

	// Per-station frames, and the per-draw triangle order, back to front from
	// the camera.
	private readonly Vector3[] framePos;

	/// <summary>
	/// Unit forward, side and lift axes per station, rebuilt on each Redraw; forward points from
	/// the tail side toward station 0, the head.
	/// </summary>
	private readonly Vector3[] frameFwd;
	private readonly Vector3[] frameSide;
	private readonly Vector3[] frameLift;
	/// <summary>
	/// One key and one index per Form.Tri call; sortedTris has the same length as TriArray because
	/// each sorted entry keeps both windings.
	/// </summary>
	private readonly float[] sortKeys;
	private readonly int[] sortOrder;
	private readonly int[] sortedTris;
	/// <summary>
	/// Snout and shark lower jaw lengths, as fractions of body length like every other offset.
	/// </summary>
	private const float SharkSnoutLength = 0.17f;
	private const float SharkJawLength = 0.105f;
	/// <summary>
	/// Isopod spine positions. The head shell ends at 0.185, seven pereon plates run to 0.7 and
	/// four pleon plates to 0.8, so plates are (0.7 - 0.185) / 7 ≈ 0.0736 and (0.8 - 0.7) / 4 =
	/// 0.025 long.
	/// </summary>
	private const float IsopodHeadEnd = 0.185f;
	private const float IsopodPereonEnd = 0.7f;
	private const float IsopodPleonEnd = 0.8f;
	private const int IsopodPlates = 7;
	private const int IsopodPleonPlates = 4;
	/// <summary>
	/// A plate's trailing ring is made wider, taller and set back, and the next plate's leading
	/// ring at the same spine position is made smaller. This step forms the overlapping plate edge.
	/// </summary>
	private const float IsopodTrailWidth = 1.075f;
	private const float IsopodTrailHeight = 1.04f;
	private const float IsopodLeadWidth = 0.955f;
	private const float IsopodLeadHeight = 0.97f;
	private const float IsopodTrailAlong = -0.01f;
	private const float IsopodTrailSweep = 0.038f;
	/// <summary>
	/// The sweeps pull ring sides backward, Belly sets the underside depth as a fraction of height,
	/// and Flatten is an exponent below one that pushes the sides outward.
	/// </summary>
	private const float IsopodHeadSweep = 0.05f;
	private const float IsopodBelly = 0.35f;
	private const float IsopodFlatten = 0.75f;

	/// <summary>The visual root; the caller parents it under its own node.</summary>
	internal GameObject Host => host;

	/// <summary>
	/// Girth multiplier applied to the body's width and height.
	/// </summary>
	internal float Swell { get; set; } = 1f;

	/// <summary>
	/// Whole-body scale on top of <see cref="scale"/>.
	/// </summary>
	internal float Grow { get; set; } = 1f;

	/// <summary>
	/// Sizes every per-body buffer from the shared Form so that Redraw and SortForCamera allocate
	/// nothing. Scratch is filled with zeros first because Redraw writes to it by index.
	/// </summary>
	private DagonFishBody(Form form, float scale, GameObject host, Mesh mesh, Transform lure)
	{
		this.form = form;
		this.scale = scale;
		this.host = host;
		this.mesh = mesh;
		this.lure = lure;
		scratch = new List<Vector3>(form.S.Count);
		for (int i = 0; i < form.S.Count; i++) scratch.Add(Vector3.zero);
		framePos = new Vector3[form.Stations.Length];
		frameFwd = new Vector3[form.Stations.Length];
		frameSide = new Vector3[form.Stations.Length];
		frameLift = new Vector3[form.Stations.Length];
		// Each Form.Tri call stores six indices, one triangle in both windings, so dividing by six
		// gives one sort slot per double-sided triangle.
		int triCount = form.TriArray.Length / 6;
		sortKeys = new float[triCount];
		sortOrder = new int[triCount];
		sortedTris = new int[form.TriArray.Length];
	}

	/// <summary>
	/// Returns null without creating a GameObject when the material cannot be made. Otherwise the
	/// caller owns the body and releases it with Destroy. bodyLength becomes the scale that Redraw
	/// uses.
	/// </summary>
	internal static DagonFishBody Create(Kind kind, string name, float bodyLength)
	{
		Form form;
		Texture2D skin;
		switch (kind)
		{
			case Kind.Serpent:
				form = serpentForm ??= BuildSerpent();
				skin = DagonFishSkin.Serpent;
				break;
			case Kind.Isopod:
				form = isopodForm ??= BuildIsopod();
				skin = DagonFishSkin.Isopod;
				break;
			case Kind.Hunter:
				form = piranhaForm ??= BuildPiranha();
				skin = DagonFishSkin.Hunter;
				break;
			case Kind.Shark:
				form = sharkForm ??= BuildShark();
				skin = DagonFishSkin.Shark;
				break;
			default:
				form = piranhaForm ??= BuildPiranha();
				skin = DagonFishSkin.Piranha;
				break;
		}

		Material material = JujutsuFxMaterials.CreateBlendedMaterial("mat" + name, DagonFishSkin.PaperTint, skin);
		if (!material) return null;

		var root = new GameObject(name);
		var filter = root.AddComponent<MeshFilter>();
		var renderer = root.AddComponent<MeshRenderer>();
		Mesh bodyMesh = JujutsuFxMesh.Create(name);
		// Until the first Redraw, the mesh shows the straight bind pose with the head at the
		// origin.
		bodyMesh.SetVertices(BindPose(form));
		bodyMesh.SetUVs(0, form.Uv);
		bodyMesh.SetTriangles(form.Tris, 0, true);
		filter.sharedMesh = bodyMesh;
		JujutsuFxMaterials.PrepareRenderer(renderer);
		renderer.sharedMaterial = material;
		JujutsuFxMaterials.Claim(root, material);

		Transform lureFlare = null;
		// Only a Form whose builder called Lure has a bulb. Of the builders here only BuildPiranha
		// does, so only Piranha and Hunter bodies get a flare.
		if (form.LureBulb.HasValue)
		{
			lureFlare = GojoEffectVisual.BuildFlare(root.transform, name + "Lure", new Color(1f, 0.82f, 0.35f), JujutsuFxLayer.Glow, 0f, out GojoEffectVisual.Skin flareSkin);
			if (lureFlare)
			{
				// Starting flare size; Redraw later rescales it with Grow included.
				lureFlare.localScale = Vector3.one * (LureFlare * bodyLength);
				JujutsuFxMaterials.Claim(root, flareSkin.Material);
			}
		}

		return new DagonFishBody(form, bodyLength, root, bodyMesh, lureFlare);
	}

	/// <summary>
	/// Straight, unposed layout with x = Right, y = Up and z = Along - S, so the tail lies toward
	/// negative z. Example: a mouth-ring vertex with S 0.02 and Along 0.01 lands at z = -0.01.
	/// </summary>
	private static List<Vector3> BindPose(Form form)
	{
		var pose = new List<Vector3>(form.S.Count);
		for (int i = 0; i < form.S.Count; i++)
			pose.Add(new Vector3(form.Right[i], form.Up[i], form.Along[i] - form.S[i]));
		return pose;
	}

	/// <summary>
	/// spine maps a spine position, 0 at the head and 1 at the tail, to a world point and is called
	/// three times per station. fallbackForward covers stations where the spine does not move.
	/// upHint sets which way lift points and defaults to world up. A positive upper gape raises the
	/// upper jaw and a positive lower gape drops the lower jaw. Returns at once after Destroy.
	/// </summary>
	internal void Redraw(Func<float, Vector3> spine, Vector3 fallbackForward, float gapeUpperDegrees, float gapeLowerDegrees, Vector3? upHint = null)
	{
		if (!host || !mesh) return;

		Vector3 upAxis = upHint ?? Vector3.up;
		// A zero or tiny hint falls back to world up so that the cross products below have a
		// usable axis.
		if (upAxis.sqrMagnitude < 1e-6f) upAxis = Vector3.up;
		upAxis.Normalize();

		for (int i = 0; i < form.Stations.Length; i++)
		{
			float s = form.Stations[i];
			framePos[i] = spine(s);
			// Central difference over ±0.01, clamped to the spine ends, pointing from the tail
			// side toward the head; at s = 0 it becomes spine(0) - spine(0.01).
			Vector3 fwd = spine(Mathf.Max(s - 0.01f, 0f)) - spine(Mathf.Min(s + 0.01f, 1f));
			if (fwd.sqrMagnitude < 1e-8f) fwd = fallbackForward;
			fwd.Normalize();
			Vector3 side = Vector3.Cross(fwd, upAxis);
			// When forward is nearly parallel to the up axis, the first cross product collapses,
			// so world right supplies the sideways axis instead.
			if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(fwd, Vector3.right);
			side.Normalize();
			frameFwd[i] = fwd;
			frameSide[i] = side;
			// Because side is perpendicular to forward and both are unit length, lift is also unit
			// length: it is the up axis with its forward part removed.
			frameLift[i] = Vector3.Cross(side, fwd);
		}

		float upperRad = gapeUpperDegrees * Mathf.Deg2Rad;
		float lowerRad = gapeLowerDegrees * Mathf.Deg2Rad;
		float cosUpper = Mathf.Cos(upperRad);
		float sinUpper = Mathf.Sin(upperRad);
		float cosLower = Mathf.Cos(lowerRad);
		float sinLower = Mathf.Sin(lowerRad);
		// Example: a body length of 2 with Grow 1.5 gives size 3, so a jaw 0.26 long spans 0.78
		// world units.
		float size = scale * Grow;

		for (int v = 0; v < form.S.Count; v++)
		{
			float along = form.Along[v] * size;
			float lift = form.Up[v] * size;
			byte group = form.Group[v];
			// Jaw vertices sit at station 0 with offsets measured from the head's spine point, so
			// this rotation pivots them about that point. Example at 30°: along 0.2 and lift 0
			// becomes along 0.173 and lift 0.1, raising the jaw tip.
			if (group == GroupUpperJaw)
			{
				float a0 = along;
				along = a0 * cosUpper - lift * sinUpper;
				lift = a0 * sinUpper + lift * cosUpper;
			}
			else if (group == GroupLowerJaw)
			{
				// The opposite rotation: at 30°, along 0.2 becomes lift -0.1, which drops the
				// lower jaw tip.
				float a0 = along;
				along = a0 * cosLower + lift * sinLower;
				lift = -a0 * sinLower + lift * cosLower;
			}
			int station = form.StationOf[v];
			// Swell scales only the side and lift offsets, and after the jaw rotation, so girth
			// changes without the body getting longer.
			scratch[v] = framePos[station] + frameFwd[station] * along + frameSide[station] * (form.Right[v] * size * Swell) + frameLift[station] * (lift * Swell);
		}

		mesh.SetVertices(scratch);
		// Bounds are refreshed here because SortForCamera sets the triangles without recalculating
		// them.
		mesh.RecalculateBounds();
		SortForCamera();

		// The bulb has no sideways offset and rides the station nearest its recorded spine
		// position. For the piranha that position is 0.1, which is itself a ring station.
		if (lure && form.LureBulb.HasValue)
		{
			Vector3 bulb = form.LureBulb.Value;
			int station = NearestStation(bulb.x);
			lure.position = framePos[station] + frameFwd[station] * (bulb.y * size) + frameLift[station] * (bulb.z * size * Swell);
			lure.localScale = Vector3.one * (LureFlare * size);
		}
	}

	/// <summary>
	/// Reorders triangles back to front from the camera so blended faces draw in depth order. If no
	/// camera is found, the previous order is kept.
	/// </summary>
	private void SortForCamera()
	{
		if (!TryGetCamera(out Vector3 eye)) return;
		// Comparing three times the centroid against three times the eye gives the same order as
		// true centroids without dividing each sum by three.
		Vector3 eye3 = eye * 3f;
		int[] tris = form.TriArray;
		int count = sortKeys.Length;
		for (int t = 0; t < count; t++)
		{
			int i = t * 6;
			Vector3 centroid3 = scratch[tris[i]] + scratch[tris[i + 1]] + scratch[tris[i + 2]];
			// Negated squared distance, so the ascending sort puts the farthest triangle first.
			// Example: triangles 4 and 2 units away get keys -16 and -4, and the one 4 units away
			// draws first.
			sortKeys[t] = -(centroid3 - eye3).sqrMagnitude;
			sortOrder[t] = t;
		}
		Array.Sort(sortKeys, sortOrder);
		for (int t = 0; t < count; t++)
			Array.Copy(tris, sortOrder[t] * 6, sortedTris, t * 6, 6);
		mesh.SetTriangles(sortedTris, 0, false);
	}

	/// <summary>
	/// Takes the first rig in the list that has a scene camera; any later rigs are ignored.
	/// </summary>
	private static bool TryGetCamera(out Vector3 eye)
	{
		var rigs = CameraRigController.readOnlyInstancesList;
		for (int i = 0; i < rigs.Count; i++)
		{
			CameraRigController rig = rigs[i];
			if (rig && rig.sceneCam)
			{
				eye = rig.sceneCam.transform.position;
				return true;
			}
		}
		eye = Vector3.zero;
		return false;
	}

	/// <summary>
	/// Linear scan in which ties keep the lower index. Stations are stored in first-seen order, not
	/// sorted, so the scan cannot stop early.
	/// </summary>
	private int NearestStation(float s)
	{
		int best = 0;
		float bestDistance = float.MaxValue;
		for (int i = 0; i < form.Stations.Length; i++)
		{
			float distance = Mathf.Abs(form.Stations[i] - s);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				best = i;
			}
		}
		return best;
	}

	/// <summary>
	/// The lure flare is a child of host, so Unity destroys it along with host. Clearing the fields
	/// makes later Redraw calls return at their first check, and a second Destroy does nothing.
	/// </summary>
	internal void Destroy()
	{
		if (mesh) UnityEngine.Object.Destroy(mesh);
		if (host) UnityEngine.Object.Destroy(host);
		host = null;
		mesh = null;
		lure = null;
	}

	/// <summary>
	/// Piecewise-linear lookup over ascending xs that clamps to the end values outside the range.
	/// Example with the piranha table: 0.44 falls between 0.36 (0.395) and 0.52 (0.35), so t = 0.5
	/// and the result is 0.3725. A repeated x never divides by zero because the earlier test
	/// returns first.
	/// </summary>
	private static float Interp(float s, float[] xs, float[] ys)
	{
		if (s <= xs[0]) return ys[0];
		for (int i = 1; i < xs.Length; i++)
		{
			if (s <= xs[i])
			{
				float t = (s - xs[i - 1]) / (xs[i] - xs[i - 1]);
				return Mathf.Lerp(ys[i - 1], ys[i], t);
			}
		}
		return ys[ys.Length - 1];
	}

	/// <summary>
	/// Closed ellipse of segments + 1 vertices. The first and last share the bottom position but
	/// take v = vLo and v = vHi, so the texture wraps around the ring. Going round, t = 0 is the
	/// bottom, 0.25 is negative right, 0.5 is the top and 0.75 is positive right; u is normally the
	/// station, so the texture runs along the body.
	/// </summary>
	private static int[] EllipseRing(Form form, float s, float along, float halfWidth, float halfHeight, float u, int segments, float vLo = 0.004f, float vHi = 0.436f)
	{
		var ring = new int[segments + 1];
		for (int i = 0; i <= segments; i++)
		{
			float t = (float)i / segments;
			float angle = t * Mathf.PI * 2f;
			ring[i] = form.Push(s, along, -Mathf.Sin(angle) * halfWidth, -Mathf.Cos(angle) * halfHeight, new Vector2(u, vLo + (vHi - vLo) * t));
		}
		return ring;
	}

	/// <summary>
	/// Same walk as EllipseRing, but the upper half uses halfHeight and the lower half uses belly
	/// for a shallow underside. Sides are raised to the IsopodFlatten power to bulge outward, and
	/// along is reduced by sweep·|x|^1.5. Example at t = 0.25: x = -1 gives right = -halfWidth, up
	/// = 0 and along = along - sweep.
	/// </summary>
	private static int[] ShellRing(Form form, float s, float along, float halfWidth, float halfHeight, float belly, float sweep, float u, int segments, float vLo = 0.004f, float vHi = 0.436f)
	{
		var ring = new int[segments + 1];
		for (int i = 0; i <= segments; i++)
		{
			float t = (float)i / segments;
			float angle = t * Mathf.PI * 2f;
			float x = -Mathf.Sin(angle);
			float y = -Mathf.Cos(angle);
			float ax = Mathf.Abs(x);
			ring[i] = form.Push(s, along - sweep * Mathf.Pow(ax, 1.5f), Mathf.Sign(x) * Mathf.Pow(ax, IsopodFlatten) * halfWidth, y >= 0f ? y * halfHeight : y * belly, new Vector2(u, vLo + (vHi - vLo) * t));
		}
		return ring;
	}

	/// <summary>
	/// Joins two rings whose matching indices sit at the same angle; b needs at least as many
	/// entries as a.
	/// </summary>
	private static void Stitch(Form form, int[] a, int[] b)
	{
		for (int i = 0; i < a.Length - 1; i++)
			form.Quad(a[i], a[i + 1], b[i + 1], b[i]);
	}

	/// <summary>
	/// Half-tube jaw on station 0. Each of the rings + 1 sections is a 7-vertex arch from -w to +w
	/// that peaks at sign·h, upward for the upper jaw and downward for the lower. At the tip the
	/// taper leaves 0.45 of the width and 0.45 · 0.7 = 0.315 of the height. A final fan closes onto
	/// a point just beyond length, and the two jaws use separate v bands.
	/// </summary>
	private static void BuildJaw(Form form, byte group, float sign, float halfWidth, float halfHeight, float length, int rings)
	{
		float vLo = sign > 0f ? 0.624f : 0.714f;
		float vHi = sign > 0f ? 0.706f : 0.796f;
		int[] previous = null;
		for (int r = 0; r <= rings; r++)
		{
			float t = (float)r / rings;
			float along = t * length;
			float taper = 1f - 0.55f * Mathf.Pow(t, 1.6f);
			float w = halfWidth * taper;
			float h = halfHeight * taper * (1f - 0.3f * t);
			var ring = new int[7];
			for (int k = 0; k <= 6; k++)
			{
				float u = k / 6f;
				float angle = (u - 0.5f) * Mathf.PI;
				ring[k] = form.Push(0f, along, Mathf.Sin(angle) * w, sign * Mathf.Cos(angle) * h, new Vector2(t, vLo + (vHi - vLo) * u), group);
			}
			if (previous != null) Stitch(form, previous, ring);
			previous = ring;
		}
		int tip = form.Push(0f, length * 1.05f, 0f, sign * halfHeight * 0.1f, new Vector2(0.995f, (vLo + vHi) * 0.5f), group);
		for (int k = 0; k < previous.Length - 1; k++)
			form.Tri(previous[k], previous[k + 1], tip);
	}

	/// <summary>
	/// Each tooth is one triangle on the jaw lip, pointing away from the arch: down for upper teeth
	/// and up for lower teeth. Positions follow t = (n + 0.7) / (count + 0.7), so count 4 gives
	/// about 0.149, 0.362, 0.574 and 0.787. The inset follows the jaw's taper times 0.88 and
	/// narrows further by cos(0.9t).
	/// </summary>
	private static void BuildTeeth(Form form, byte group, float sign, float halfWidth, float halfHeight, float length, int count, float tooth)
	{
		var uvBack = new Vector2(0.955f, 0.94f);
		var uvFront = new Vector2(0.995f, 0.94f);
		var uvTip = new Vector2(0.975f, 0.995f);
		for (int n = 0; n < count; n++)
		{
			float t = (n + 0.7f) / (count + 0.7f);
			float along = t * length * 0.96f;
			float taper = 1f - 0.55f * Mathf.Pow(t, 1.6f);
			float inset = halfWidth * taper * 0.88f;
			for (int side = -1; side <= 1; side += 2)
			{
				float right = side * inset * Mathf.Cos(t * 0.9f);
				float up = sign * halfHeight * 0.06f * (1f - t);
				int back = form.Push(0f, along - tooth * 0.55f, right, up, uvBack, group);
				int front = form.Push(0f, along + tooth * 0.55f, right, up, uvFront, group);
				int tip = form.Push(0f, along + tooth * 0.1f, right * 0.9f, up - sign * tooth * 1.6f, uvTip, group);
				form.Tri(back, front, tip);
			}
		}
		// One front pair just past the jaw tip, each 0.175·halfWidth from the centre line.
		for (int side = -1; side <= 1; side += 2)
		{
			float along = length * 1.04f;
			float right = side * 0.5f * halfWidth * 0.35f;
			float up = sign * halfHeight * 0.05f;
			int back = form.Push(0f, along - tooth * 0.6f, right, up, uvBack, group);
			int front = form.Push(0f, along + tooth * 0.4f, right, up, uvFront, group);
			int tip = form.Push(0f, along, right * 0.9f, up - sign * tooth * 1.7f, uvTip, group);
			form.Tri(back, front, tip);
		}
	}

	/// <summary>
	/// Vertical fan at one station in the along-up plane. The inner edge runs straight from baseLow
	/// to baseHigh at along0, and each outer point lies radii[i] away at angles[i] from straight
	/// back, with positive angles upward. It needs at least two angles. Example: angle 0 and radius
	/// 0.21 put the outer point 0.21 behind at the same height.
	/// </summary>
	private static void FinFan(Form form, float s, float along0, float baseLow, float baseHigh, float[] angles, float[] radii, float u0, float u1)
	{
		int count = angles.Length;
		var inner = new int[count];
		var outer = new int[count];
		for (int i = 0; i < count; i++)
		{
			float t = (float)i / (count - 1);
			float up = Mathf.Lerp(baseLow, baseHigh, t);
			float u = Mathf.Lerp(u0, u1, t);
			inner[i] = form.Push(s, along0, 0f, up, new Vector2(u, 0.445f));
			outer[i] = form.Push(s, along0 - Mathf.Cos(angles[i]) * radii[i], 0f, up + Mathf.Sin(angles[i]) * radii[i], new Vector2(u, 0.615f));
		}
		for (int i = 0; i < count - 1; i++)
			form.Quad(inner[i], outer[i], outer[i + 1], inner[i + 1]);
	}

	/// <summary>
	/// The same fan laid flat in the along-right plane at height up0; mirror ±1 chooses the side.
	/// </summary>
	private static void FinFanFlat(Form form, float s, float along0, float rightInner, float rightOuter, float up0, float[] angles, float[] radii, float mirror, float u0, float u1)
	{
		int count = angles.Length;
		var inner = new int[count];
		var outer = new int[count];
		for (int i = 0; i < count; i++)
		{
			float t = (float)i / (count - 1);
			float right = Mathf.Lerp(rightInner, rightOuter, t) * mirror;
			float u = Mathf.Lerp(u0, u1, t);
			inner[i] = form.Push(s, along0, right, up0, new Vector2(u, 0.46f));
			outer[i] = form.Push(s, along0 - Mathf.Cos(angles[i]) * radii[i], right + Mathf.Sin(angles[i]) * radii[i] * mirror, up0, new Vector2(u, 0.57f));
		}
		for (int i = 0; i < count - 1; i++)
			form.Quad(inner[i], outer[i], outer[i + 1], inner[i + 1]);
	}

	/// <summary>
	/// Three joints: hip, hip + knee and the claw tip beyond it. Vectors give x as right, y as up
	/// and z as along, and mirror flips only x. Each joint is a pair of vertices offset by half its
	/// width along the spine, and the tip width of 0 closes the last segment to a point.
	/// </summary>
	private static void Limb(Form form, float s, float mirror, Vector3 hip, Vector3 knee, Vector3 claw, float width, float u0, float u1)
	{
		Vector3 kneePoint = hip + knee;
		Vector3[] joints = { hip, kneePoint, kneePoint + claw };
		float[] widths = { width, width * 0.55f, 0f };
		int prevFront = -1;
		int prevBack = -1;
		for (int j = 0; j < joints.Length; j++)
		{
			float t = (float)j / (joints.Length - 1);
			float half = widths[j] * 0.5f;
			var uv = new Vector2(Mathf.Lerp(u0, u1, t), Mathf.Lerp(0.47f, 0.555f, t));
			int front = form.Push(s, joints[j].z + half, joints[j].x * mirror, joints[j].y, uv);
			int back = form.Push(s, joints[j].z - half, joints[j].x * mirror, joints[j].y, uv);
			if (prevFront >= 0) form.Quad(prevFront, prevBack, back, front);
			prevFront = front;
			prevBack = back;
		}
	}

	/// <summary>
	/// One-triangle fin: root and trailing vertices near the body, with the tip pushed out by
	/// sweep, back by length and down by drop. The trailing vertex's s + 0.001 stays a separate
	/// station under Seal's 0.0001 rounding, so it follows a slightly rearward frame.
	/// </summary>
	private static void SideFin(Form form, float s, float right0, float up0, float sweep, float length, float drop, float u0, float u1, float mirror)
	{
		int root = form.Push(s, 0f, right0 * mirror, up0, new Vector2(u0, 0.445f));
		int trail = form.Push(s + 0.001f, -length * 0.55f, right0 * mirror, up0 + 0.004f, new Vector2(u1, 0.445f));
		int tip = form.Push(s, -length, (right0 + sweep) * mirror, up0 - drop, new Vector2((u0 + u1) * 0.5f, 0.615f));
		form.Tri(root, trail, tip);
	}

	/// <summary>
	/// Spiked strip between s0 and s1; every vertex pair has its own s, so the crest bends with the
	/// spine. The spike term makes `spikes` humps with at least 35% height between them, and edge
	/// ramps the ends over the first and last 1/3.5 ≈ 29%. Three spikes give max(6, 12) = 12
	/// segments. The base sits at 92% of half height so the root is inside the body, and sign -1
	/// would mirror it underneath.
	/// </summary>
	private static void Crest(Form form, float s0, float s1, int spikes, float height, Func<float, float> halfHeightAt, float sign = 1f)
	{
		int points = Mathf.Max(6, spikes * 4);
		var inner = new int[points + 1];
		var outer = new int[points + 1];
		for (int i = 0; i <= points; i++)
		{
			float t = (float)i / points;
			float s = Mathf.Lerp(s0, s1, t);
			float u = 0.2f + t * 0.6f;
			float spike = Mathf.Pow(Mathf.Abs(Mathf.Sin(t * Mathf.PI * spikes)), 0.6f);
			float edge = Mathf.Pow(Mathf.Min(1f, Mathf.Min(t, 1f - t) * 3.5f), 0.7f);
			float rise = height * (0.35f + 0.65f * spike) * edge;
			float baseUp = sign * halfHeightAt(s) * 0.92f;
			inner[i] = form.Push(s, 0f, 0f, baseUp, new Vector2(u, 0.445f));
			outer[i] = form.Push(s, -rise * 0.35f, 0f, baseUp + sign * rise, new Vector2(u, 0.615f));
		}
		for (int i = 0; i < points; i++)
			form.Quad(inner[i], outer[i], outer[i + 1], inner[i + 1]);
	}

	/// <summary>
	/// Like Crest, but the caller's heightAt(t), with t from 0 to 1 along the fin, sets the
	/// profile; the outer edge leans back by a quarter of the rise.
	/// </summary>
	private static void RibbonFin(Form form, float s0, float s1, int points, Func<float, float> heightAt, Func<float, float> halfHeightAt, float sign)
	{
		var inner = new int[points + 1];
		var outer = new int[points + 1];
		for (int i = 0; i <= points; i++)
		{
			float t = (float)i / points;
			float s = Mathf.Lerp(s0, s1, t);
			float u = 0.15f + t * 0.7f;
			float baseUp = sign * halfHeightAt(s) * 0.92f;
			float rise = heightAt(t);
			inner[i] = form.Push(s, 0f, 0f, baseUp, new Vector2(u, 0.445f));
			outer[i] = form.Push(s, -rise * 0.25f, 0f, baseUp + sign * rise, new Vector2(u, 0.615f));
		}
		for (int i = 0; i < points; i++)
			form.Quad(inner[i], outer[i], outer[i + 1], inner[i + 1]);
	}

	/// <summary>
	/// A stalk strip follows path, where negated x becomes forward offset and y becomes height,
	/// narrowing to half width at its end. An octahedral bulb of six vertices and eight triangles
	/// sits at that end. All vertices use station s0, and LureBulb stores (s0, along, up), which
	/// Redraw reads as x, y and z. Example with length 1: the bulb sits 0.18 forward and 0.19 above
	/// baseUp.
	/// </summary>
	private static void Lure(Form form, float s0, Func<float, float> halfHeightAt, float length)
	{
		float halfWidth = 0.016f * length;
		Vector2[] path = { new Vector2(0f, 0f), new Vector2(-0.02f, 0.1f), new Vector2(-0.09f, 0.17f), new Vector2(-0.18f, 0.19f) };
		var stalkUv = new Vector2(0.945f, 0.62f);
		float baseUp = halfHeightAt(s0) * 0.96f;
		int prevLeft = -1;
		int prevRight = -1;
		for (int p = 0; p < path.Length; p++)
		{
			float w = halfWidth * (1f - 0.5f * p / (path.Length - 1));
			float along = -path[p].x * length;
			float up = baseUp + path[p].y * length;
			int left = form.Push(s0, along, -w, up, stalkUv);
			int right = form.Push(s0, along, w, up, stalkUv);
			if (prevLeft >= 0) form.Quad(prevLeft, prevRight, right, left);
			prevLeft = left;
			prevRight = right;
		}

		float bulbAlong = -path[path.Length - 1].x * length;
		float bulbUp = baseUp + path[path.Length - 1].y * length;
		float radius = 0.035f * length;
		var poleUv = new Vector2(0.96f, 0.65f);
		var rimUv = new Vector2(0.985f, 0.65f);
		int top = form.Push(s0, bulbAlong, 0f, bulbUp + radius, poleUv);
		int bottom = form.Push(s0, bulbAlong, 0f, bulbUp - radius, poleUv);
		int front = form.Push(s0, bulbAlong + radius, 0f, bulbUp, rimUv);
		int back = form.Push(s0, bulbAlong - radius, 0f, bulbUp, rimUv);
		int left0 = form.Push(s0, bulbAlong, -radius, bulbUp, rimUv);
		int right0 = form.Push(s0, bulbAlong, radius, bulbUp, rimUv);
		int[] rim = { front, left0, back, right0, front };
		for (int i = 0; i < 4; i++)
		{
			form.Tri(top, rim[i], rim[i + 1]);
			form.Tri(bottom, rim[i + 1], rim[i]);
		}
		form.LureBulb = new Vector3(s0, bulbAlong, bulbUp);
	}

	private static Form BuildPiranha()
	{
		float[] stations = { 0f, 0.1f, 0.22f, 0.36f, 0.52f, 0.68f, 0.82f, 0.92f, 1f };
		float[] hx = { 0f, 0.1f, 0.22f, 0.36f, 0.52f, 0.68f, 0.82f, 0.92f, 1f };
		float[] hy = { 0.33f, 0.37f, 0.39f, 0.395f, 0.35f, 0.26f, 0.14f, 0.08f, 0.06f };
		float H(float s) => Interp(s, hx, hy);
		// Cross sections go from half as wide as tall at the head to 0.4 at the tail.
		float WidthRatio(float s) => 0.5f - 0.1f * s;

		var form = new Form();
		var rings = new int[stations.Length][];
		for (int i = 0; i < stations.Length; i++)
		{
			float s = stations[i];
			rings[i] = EllipseRing(form, s, 0f, H(s) * WidthRatio(s), H(s), s, 12);
		}
		for (int i = 0; i < rings.Length - 1; i++) Stitch(form, rings[i], rings[i + 1]);

		// Cone from the last ring to a point just behind s = 1 closes the tail.
		int tailCap = form.Push(1f, -0.02f, 0f, 0f, new Vector2(0.99f, 0.22f));
		int[] last = rings[rings.Length - 1];
		for (int i = 0; i < 12; i++) form.Tri(last[i], last[i + 1], tailCap);

		// A slightly smaller ring a little forward of the head, then a cone back to a point on the
		// spine axis at s = 0.17, forms the mouth cavity. Both positions become stations of their
		// own.
		int[] mouth = EllipseRing(form, 0.02f, 0.01f, H(0f) * WidthRatio(0f) * 0.9f, H(0f) * 0.9f, 0.9f, 12, 0.81f, 0.99f);
		Stitch(form, rings[0], mouth);
		int throat = form.Push(0.17f, 0f, 0f, 0f, new Vector2(0.03f, 0.9f));
		for (int i = 0; i < 12; i++) form.Tri(mouth[i], mouth[i + 1], throat);

		float jawWidth = H(0f) * WidthRatio(0f);
		float jawHeight = H(0f);
		// Jaws span almost the full head width; the lower jaw is shorter and has one tooth fewer
		// per side.
		BuildJaw(form, GroupUpperJaw, 1f, jawWidth * 0.99f, jawHeight * 0.92f, 0.26f, 4);
		BuildJaw(form, GroupLowerJaw, -1f, jawWidth * 0.99f, jawHeight * 0.85f, 0.23f, 4);
		BuildTeeth(form, GroupUpperJaw, 1f, jawWidth * 0.99f, jawHeight * 0.92f, 0.26f, 4, 0.052f);
		BuildTeeth(form, GroupLowerJaw, -1f, jawWidth * 0.99f, jawHeight * 0.85f, 0.23f, 3, 0.052f);

		var angles = new float[9];
		var radii = new float[9];
		for (int i = 0; i < 9; i++)
		{
			float t = i / 8f;
			float angle = Mathf.Lerp(-1.05f, 1.05f, t);
			angles[i] = angle;
			// Fork profile: radius 0.34 - 0.13 = 0.21 straight back and 0.34 at ±1.05 radians, so
			// the outer lobes are longest.
			radii[i] = 0.34f - 0.13f * (1f - Mathf.Pow(Mathf.Abs(angle / 1.05f), 1.4f));
		}
		FinFan(form, 1f, -0.005f, -H(1f) * 0.9f, H(1f) * 0.9f, angles, radii, 0.1f, 0.9f);
		Crest(form, 0.38f, 0.78f, 3, 0.19f, H);
		// Pectoral pair near the head on the flanks, then pelvic pair lower on the belly at s =
		// 0.56.
		SideFin(form, 0.17f, H(0.17f) * WidthRatio(0.17f) * 0.95f, -H(0.17f) * 0.15f, 0.07f, 0.17f, 0.06f, 0.3f, 0.5f, 1f);
		SideFin(form, 0.17f, H(0.17f) * WidthRatio(0.17f) * 0.95f, -H(0.17f) * 0.15f, 0.07f, 0.17f, 0.06f, 0.3f, 0.5f, -1f);
		SideFin(form, 0.56f, H(0.56f) * WidthRatio(0.56f) * 0.6f, -H(0.56f) * 0.85f, 0.03f, 0.12f, 0.08f, 0.55f, 0.7f, 1f);
		SideFin(form, 0.56f, H(0.56f) * WidthRatio(0.56f) * 0.6f, -H(0.56f) * 0.85f, 0.03f, 0.12f, 0.08f, 0.55f, 0.7f, -1f);
		// Only this builder adds a lure, so the piranha Form alone carries LureBulb.
		Lure(form, 0.1f, H, 1f);
		form.Seal();
		return form;
	}

	private static Form BuildSerpent()
	{
		float[] stations = { 0f, 0.04f, 0.1f, 0.18f, 0.28f, 0.4f, 0.52f, 0.64f, 0.76f, 0.86f, 0.94f, 1f };
		float[] hx = { 0f, 0.04f, 0.1f, 0.18f, 0.28f, 0.52f, 0.76f, 0.94f, 1f };
		// Height table with its own x positions; the ring stations interpolate between them.
		float[] hy = { 0.04f, 0.056f, 0.072f, 0.082f, 0.086f, 0.08f, 0.06f, 0.036f, 0.024f };
		float H(float s) => Interp(s, hx, hy);

		var form = new Form();
		var rings = new int[stations.Length][];
		for (int i = 0; i < stations.Length; i++)
		{
			float s = stations[i];
			rings[i] = EllipseRing(form, s, 0f, H(s) * 0.76f, H(s), s, 12);
		}
		for (int i = 0; i < rings.Length - 1; i++) Stitch(form, rings[i], rings[i + 1]);

		// Dorsal ribbon from 0.55 to the tail and a lower, shorter ventral one from 0.62, both
		// growing taller toward the tail.
		RibbonFin(form, 0.55f, 1f, 10, t => 0.02f + 0.05f * Mathf.Pow(t, 1.3f), H, 1f);
		RibbonFin(form, 0.62f, 1f, 8, t => 0.015f + 0.035f * Mathf.Pow(t, 1.3f), H, -1f);

		var angles = new float[11];
		var radii = new float[11];
		for (int i = 0; i < 11; i++)
		{
			float t = i / 10f;
			float angle = Mathf.Lerp(-1.35f, 1.35f, t);
			angles[i] = angle;
			// Rounded tail: radius 0.105 at angle 0, falling to about 0.085 at the ±1.35 rad
			// edges.
			radii[i] = 0.085f + 0.02f * Mathf.Cos(angle * 1.1f);
		}
		FinFan(form, 1f, -0.002f, -H(1f) * 0.8f, H(1f) * 0.8f, angles, radii, 0.1f, 0.9f);

		int tailCap = form.Push(1f, -0.008f, 0f, 0f, new Vector2(0.99f, 0.22f));
		int[] last = rings[rings.Length - 1];
		for (int i = 0; i < 12; i++) form.Tri(last[i], last[i + 1], tailCap);

		int[] mouth = EllipseRing(form, 0.012f, 0.004f, H(0f) * 0.76f * 0.88f, H(0f) * 0.88f, 0.9f, 12, 0.81f, 0.99f);
		Stitch(form, rings[0], mouth);
		int throat = form.Push(0.08f, 0f, 0f, 0f, new Vector2(0.03f, 0.9f));
		for (int i = 0; i < 12; i++) form.Tri(mouth[i], mouth[i + 1], throat);

		float jawWidth = H(0f) * 0.76f;
		float jawHeight = H(0f);
		BuildJaw(form, GroupUpperJaw, 1f, jawWidth, jawHeight * 0.95f, 0.15f, 5);
		BuildJaw(form, GroupLowerJaw, -1f, jawWidth, jawHeight * 0.85f, 0.135f, 5);
		BuildTeeth(form, GroupUpperJaw, 1f, jawWidth, jawHeight * 0.95f, 0.15f, 5, 0.03f);
		BuildTeeth(form, GroupLowerJaw, -1f, jawWidth, jawHeight * 0.85f, 0.135f, 4, 0.03f);

		// Tall dorsal blade starting at s = 0.24 whose tip leans back by 0.55 of its height.
		Blade(form, 0.24f, new[] { 0f, 0.03f, 0.065f, 0.1f, 0.13f, 0.155f }, new[] { 0.01f, 0.075f, 0.125f, 0.105f, 0.045f, 0.012f }, 0.55f, H, 1f);
		Crest(form, 0.46f, 0.56f, 2, 0.035f, H);
		SideFin(form, 0.13f, H(0.13f) * 0.76f * 0.9f, -H(0.13f) * 0.3f, 0.025f, 0.1f, 0.04f, 0.3f, 0.5f, 1f);
		SideFin(form, 0.13f, H(0.13f) * 0.76f * 0.9f, -H(0.13f) * 0.3f, 0.025f, 0.1f, 0.04f, 0.3f, 0.5f, -1f);
		form.Seal();
		return form;
	}

	/// <summary>
	/// Shark upper jaw: arches like BuildJaw but tapers to 8% at the tip, and adds a flat underside
	/// strip between seam vertices at up 0, so the snout is closed below. Every vertex is in
	/// GroupUpperJaw, so the upper gape swings the whole snout.
	/// </summary>
	private static void BuildSnout(Form form, float halfWidth, float halfHeight, float length, int rings)
	{
		float vLo = 0.624f;
		float vHi = 0.706f;
		float vSeam = 0.755f;
		int[] previous = null;
		int prevLeft = -1;
		int prevRight = -1;
		for (int r = 0; r <= rings; r++)
		{
			float t = (float)r / rings;
			float along = t * length;
			float taper = 1f - 0.92f * Mathf.Pow(t, 1.3f);
			float w = halfWidth * taper;
			float h = halfHeight * taper * (1f - 0.25f * t);
			float u = t * 0.5f;
			var ring = new int[7];
			for (int k = 0; k <= 6; k++)
			{
				float v = k / 6f;
				float angle = (v - 0.5f) * Mathf.PI;
				ring[k] = form.Push(0f, along, Mathf.Sin(angle) * w, Mathf.Cos(angle) * h, new Vector2(u, vLo + (vHi - vLo) * v), GroupUpperJaw);
			}
			int left = form.Push(0f, along, -w, 0f, new Vector2(u, vSeam), GroupUpperJaw);
			int right = form.Push(0f, along, w, 0f, new Vector2(u, vSeam), GroupUpperJaw);
			if (previous != null)
			{
				Stitch(form, previous, ring);
				form.Quad(prevLeft, prevRight, right, left);
			}
			previous = ring;
			prevLeft = left;
			prevRight = right;
		}
		int tip = form.Push(0f, length * 1.04f, 0f, halfHeight * 0.02f, new Vector2(0.5f, (vLo + vHi) * 0.5f), GroupUpperJaw);
		for (int k = 0; k < previous.Length - 1; k++)
			form.Tri(previous[k], previous[k + 1], tip);
		// Closes the underside strip onto the same tip.
		form.Tri(prevLeft, prevRight, tip);
	}

	/// <summary>
	/// Fin outline from paired profile arrays: each point sits profileS past baseS with height
	/// profileH, and its tip leans back by sweep times that height. Every point is its own station.
	/// </summary>
	private static void Blade(Form form, float baseS, float[] profileS, float[] profileH, float sweep, Func<float, float> halfHeightAt, float sign = 1f)
	{
		int count = profileS.Length;
		var inner = new int[count];
		var outer = new int[count];
		for (int i = 0; i < count; i++)
		{
			float t = (float)i / (count - 1);
			float s = baseS + profileS[i];
			float baseUp = sign * halfHeightAt(s) * 0.9f;
			inner[i] = form.Push(s, 0f, 0f, baseUp, new Vector2(0.2f + t * 0.5f, 0.445f));
			outer[i] = form.Push(s, -profileH[i] * sweep, 0f, baseUp + sign * profileH[i], new Vector2(0.2f + t * 0.5f, 0.615f));
		}
		for (int i = 0; i < count - 1; i++)
			form.Quad(inner[i], outer[i], outer[i + 1], inner[i + 1]);
	}

	private static Form BuildShark()
	{
		float[] stations = { 0f, 0.06f, 0.14f, 0.24f, 0.36f, 0.5f, 0.64f, 0.76f, 0.86f, 0.93f, 1f };
		float[] hy = { 0.086f, 0.104f, 0.12f, 0.132f, 0.135f, 0.123f, 0.101f, 0.076f, 0.051f, 0.035f, 0.026f };
		// Uses the ring stations themselves as the height table's x positions.
		float H(float s) => Interp(s, stations, hy);

		var form = new Form();
		var rings = new int[stations.Length][];
		for (int i = 0; i < stations.Length; i++)
		{
			float s = stations[i];
			rings[i] = EllipseRing(form, s, 0f, H(s) * SharkWidthRatio, H(s), s, 12);
		}
		for (int i = 0; i < rings.Length - 1; i++) Stitch(form, rings[i], rings[i + 1]);

		int tailCap = form.Push(1f, -0.008f, 0f, 0f, new Vector2(0.99f, 0.22f));
		int[] last = rings[rings.Length - 1];
		for (int i = 0; i < 12; i++) form.Tri(last[i], last[i + 1], tailCap);

		int[] mouth = EllipseRing(form, 0.012f, 0.004f, H(0f) * SharkWidthRatio * 0.88f, H(0f) * 0.88f, 0.9f, 12, 0.81f, 0.99f);
		Stitch(form, rings[0], mouth);
		int throat = form.Push(0.09f, 0f, 0f, 0f, new Vector2(0.03f, 0.9f));
		for (int i = 0; i < 12; i++) form.Tri(mouth[i], mouth[i + 1], throat);

		float headWidth = H(0f) * SharkWidthRatio;
		float headHeight = H(0f);
		BuildSnout(form, headWidth, headHeight * 0.98f, SharkSnoutLength, 5);
		// No upper jaw is built here; the snout takes that role, and the upper teeth share the
		// lower jaw's size numbers.
		BuildJaw(form, GroupLowerJaw, -1f, headWidth * 0.96f, headHeight * 0.8f, SharkJawLength, 4);
		BuildTeeth(form, GroupUpperJaw, 1f, headWidth * 0.96f, headHeight * 0.8f, SharkJawLength, 6, 0.024f);
		BuildTeeth(form, GroupLowerJaw, -1f, headWidth * 0.96f, headHeight * 0.8f, SharkJawLength, 5, 0.022f);

		// Tall first dorsal fin, a small second dorsal, and an anal fin underneath (sign -1).
		Blade(form, 0.27f, new[] { 0f, 0.04f, 0.085f, 0.125f, 0.155f, 0.175f }, new[] { 0.012f, 0.095f, 0.175f, 0.16f, 0.075f, 0.014f }, 0.8f, H, 1f);
		Blade(form, 0.7f, new[] { 0f, 0.02f, 0.045f, 0.065f }, new[] { 0.006f, 0.04f, 0.034f, 0.006f }, 0.9f, H, 1f);
		Blade(form, 0.74f, new[] { 0f, 0.02f, 0.04f, 0.055f }, new[] { 0.005f, 0.03f, 0.026f, 0.005f }, 0.9f, H, -1f);
		for (int side = -1; side <= 1; side += 2)
		{
			SideFin(form, 0.2f, H(0.2f) * SharkWidthRatio * 0.85f, -H(0.2f) * 0.5f, 0.21f, 0.26f, 0.085f, 0.3f, 0.5f, side);
			SideFin(form, 0.6f, H(0.6f) * SharkWidthRatio * 0.6f, -H(0.6f) * 0.8f, 0.06f, 0.1f, 0.035f, 0.55f, 0.7f, side);
		}

		var angles = new float[13];
		var radii = new float[13];
		for (int i = 0; i < 13; i++)
		{
			float t = i / 12f;
			float angle = Mathf.Lerp(-0.95f, 1.1f, t);
			angles[i] = angle;
			// Heterocercal tail: the upper lobe reaches 0.055 + 0.265 = 0.32 at 1.1 rad and the
			// lower lobe 0.055 + 0.135 = 0.19 at -0.95 rad.
			radii[i] = angle >= 0f
				? 0.055f + 0.265f * Mathf.Pow(angle / 1.1f, 1.6f)
				: 0.055f + 0.135f * Mathf.Pow(-angle / 0.95f, 1.6f);
		}
		FinFan(form, 1f, -0.004f, -H(1f) * SharkWidthRatio, H(1f) * SharkWidthRatio, angles, radii, 0.1f, 0.9f);
		form.Seal();
		return form;
	}

	private static Form BuildIsopod()
	{
		var form = new Form();
		float[] hwx = { 0f, 0.03f, 0.08f, 0.15f, 0.22f, 0.3f, 0.4f, 0.5f, 0.58f, 0.66f, 0.72f, 0.8f, 0.88f, 0.94f, 1f };
		// Separate width and height tables, because this flattened body is far wider than it is
		// tall (0.25 against 0.133 at most).
		float[] hwy = { 0.095f, 0.15f, 0.19f, 0.212f, 0.226f, 0.24f, 0.249f, 0.25f, 0.245f, 0.232f, 0.205f, 0.182f, 0.168f, 0.13f, 0.075f };
		float[] hhx = { 0f, 0.03f, 0.08f, 0.15f, 0.22f, 0.32f, 0.45f, 0.58f, 0.7f, 0.8f, 0.88f, 0.94f, 1f };
		float[] hhy = { 0.034f, 0.064f, 0.09f, 0.108f, 0.12f, 0.13f, 0.133f, 0.13f, 0.116f, 0.092f, 0.07f, 0.052f, 0.03f };
		var rings = new List<int[]>(48);

		float W(float s) => Interp(s, hwx, hwy);
		float H(float s) => Interp(s, hhx, hhy);
		void Ring(float s, float along, float widthScale, float heightScale, float sweep)
		{
			rings.Add(ShellRing(form, s, along, W(s) * widthScale, H(s) * heightScale, H(s) * IsopodBelly, sweep, s, 16));
		}

		// Smooth head rings, then the head shell's trailing rim.
		foreach (float s in new[] { 0f, 0.025f, 0.06f, 0.11f, 0.155f })
			Ring(s, 0f, 1f, 1f, 0f);
		Ring(IsopodHeadEnd, IsopodTrailAlong, IsopodTrailWidth, IsopodTrailHeight, IsopodHeadSweep);

		float plate = (IsopodPereonEnd - IsopodHeadEnd) / IsopodPlates;
		float pleonPlate = (IsopodPleonEnd - IsopodPereonEnd) / IsopodPleonPlates;
		float previous = IsopodHeadEnd;
		// Each of the 11 plates adds a lead, middle and trail ring, giving 5 + 1 + 33 + 1 + 4 = 44
		// rings in all.
		for (int p = 0; p < IsopodPlates + IsopodPleonPlates; p++)
		{
			float next = p < IsopodPlates
				? IsopodHeadEnd + plate * (p + 1)
				: IsopodPereonEnd + pleonPlate * (p - IsopodPlates + 1);
			Ring(previous, 0f, IsopodLeadWidth, IsopodLeadHeight, 0f);
			Ring((previous + next) * 0.5f, 0f, 1f, 1f, 0f);
			Ring(next, IsopodTrailAlong, IsopodTrailWidth, IsopodTrailHeight, IsopodTrailSweep);
			previous = next;
		}
		Ring(IsopodPleonEnd, 0f, IsopodLeadWidth, IsopodLeadHeight, 0f);
		foreach (float s in new[] { 0.86f, 0.91f, 0.955f, 0.985f })
			Ring(s, 0f, 1f, 1f, 0f);

		// Stitching in list order also joins each trail ring to the smaller lead ring at the same
		// s, which forms the visible step between plates.
		for (int i = 0; i < rings.Count - 1; i++) Stitch(form, rings[i], rings[i + 1]);

		int[] last = rings[rings.Count - 1];
		// The tail cone point is raised above the axis because of the flat belly.
		int tailCap = form.Push(1f, -0.004f, 0f, H(1f) * 0.2f, new Vector2(0.99f, 0.22f));
		for (int i = 0; i < 16; i++) form.Tri(last[i], last[i + 1], tailCap);

		// Mouth and throat use the same shell profile at reduced size, with no sweep.
		int[] mouth = ShellRing(form, 0.02f, 0.005f, W(0f) * 0.46f, H(0f) * 0.62f, H(0f) * 0.3f, 0f, 0.9f, 16, 0.81f, 0.99f);
		Stitch(form, rings[0], mouth);
		int throat = form.Push(0.062f, 0f, 0f, -H(0f) * 0.16f, new Vector2(0.03f, 0.9f));
		for (int i = 0; i < 16; i++) form.Tri(mouth[i], mouth[i + 1], throat);

		float jawWidth = W(0f) * 0.44f;
		float jawHeight = H(0f) * 0.58f;
		BuildJaw(form, GroupUpperJaw, 1f, jawWidth, jawHeight * 0.95f, 0.04f, 3);
		BuildJaw(form, GroupLowerJaw, -1f, jawWidth, jawHeight * 0.85f, 0.036f, 3);
		BuildTeeth(form, GroupUpperJaw, 1f, jawWidth, jawHeight * 0.95f, 0.04f, 2, 0.014f);
		BuildTeeth(form, GroupLowerJaw, -1f, jawWidth, jawHeight * 0.85f, 0.036f, 2, 0.014f);

		// One leg pair per pereon plate, centred on the plate. Size grows from 0.82 to 1.18, and
		// the knee points forward on the first two pairs and backward from the third on.
		for (int leg = 0; leg < IsopodPlates; leg++)
		{
			float s = IsopodHeadEnd + plate * (leg + 0.5f);
			float size = 0.82f + 0.06f * leg;
			var hip = new Vector3(W(s) * 0.88f, -H(s) * 0.3f, 0f);
			Vector3 knee = new Vector3(0.085f, -0.075f, 0.022f - 0.013f * leg) * size;
			Vector3 claw = new Vector3(0.058f, -0.032f, -0.07f - 0.016f * leg) * size;
			Limb(form, s, 1f, hip, knee, claw, 0.026f * size, 0.3f, 0.8f);
			Limb(form, s, -1f, hip, knee, claw, 0.026f * size, 0.3f, 0.8f);
		}

		var antennaRoot = new Vector3(W(0.05f) * 0.8f, -H(0.05f) * 0.1f, 0f);
		var antennaMid = new Vector3(0.085f, 0.008f, 0.12f);
		var antennaTip = new Vector3(0.095f, -0.012f, 0.13f);
		Limb(form, 0.05f, 1f, antennaRoot, antennaMid, antennaTip, 0.018f, 0.1f, 0.6f);
		Limb(form, 0.05f, -1f, antennaRoot, antennaMid, antennaTip, 0.018f, 0.1f, 0.6f);

		float[] tailAngles = { -0.05f, 0.18f, 0.42f, 0.66f, 0.92f };
		float[] tailRadii = { 0.18f, 0.19f, 0.195f, 0.18f, 0.15f };
		// Uropods are flat mirrored fans spreading out to the sides from s = 0.86.
		FinFanFlat(form, 0.86f, -0.015f, W(0.86f) * 0.3f, W(0.86f) * 0.98f, -H(0.86f) * 0.1f, tailAngles, tailRadii, 1f, 0.12f, 0.88f);
		FinFanFlat(form, 0.86f, -0.015f, W(0.86f) * 0.3f, W(0.86f) * 0.98f, -H(0.86f) * 0.1f, tailAngles, tailRadii, -1f, 0.12f, 0.88f);
		form.Seal();
		return form;
	}

	/// <summary>
	/// Parallel per-vertex lists, indexed by the value Push returns, plus triangle indices.
	/// Stations, StationOf and TriArray stay null until Seal.
	/// </summary>
	private sealed class Form
	{
		internal float[] Stations;
		internal int[] StationOf;
		internal int[] TriArray;
		internal Vector3? LureBulb;

		internal readonly List<float> S = new List<float>(384);
		internal readonly List<float> Along = new List<float>(384);
		internal readonly List<float> Right = new List<float>(384);
		internal readonly List<float> Up = new List<float>(384);
		internal readonly List<byte> Group = new List<byte>(384);
		internal readonly List<Vector2> Uv = new List<Vector2>(384);
		internal readonly List<int> Tris = new List<int>(2048);

		/// <summary>
		/// Returns the new vertex's index, which Tri, Quad and the ring arrays refer to.
		/// </summary>
		internal int Push(float s, float along, float right, float up, Vector2 uv, byte group = GroupBody)
		{
			S.Add(s);
			Along.Add(along);
			Right.Add(right);
			Up.Add(up);
			Uv.Add(uv);
			Group.Add(group);
			return S.Count - 1;
		}

		// Both windings, so every face shows from either side.
		internal void Tri(int a, int b, int c)
		{
			Tris.Add(a);
			Tris.Add(b);
			Tris.Add(c);
			Tris.Add(c);
			Tris.Add(b);
			Tris.Add(a);
		}

		/// <summary>
		/// Splits into (a, b, c) and (a, c, d), which adds 12 indices.
		/// </summary>
		internal void Quad(int a, int b, int c, int d)
		{
			Tri(a, b, c);
			Tri(a, c, d);
		}

		/// <summary>
		/// Must run after every Push and Tri call, because the constructor and Redraw read the
		/// arrays it builds. Vertices whose S rounds to the same 0.0001 step share one station, and
		/// stations keep first-seen order. Example: 0.17 and 0.171 give keys 1700 and 1710 and stay
		/// separate.
		/// </summary>
		internal void Seal()
		{
			var index = new Dictionary<int, int>();
			var stations = new List<float>();
			StationOf = new int[S.Count];
			for (int i = 0; i < S.Count; i++)
			{
				int key = Mathf.RoundToInt(S[i] * 10000f);
				if (!index.TryGetValue(key, out int station))
				{
					station = stations.Count;
					stations.Add(S[i]);
					index.Add(key, station);
				}
				StationOf[i] = station;
			}
			Stations = stations.ToArray();
			TriArray = Tris.ToArray();
		}
	}
}
