//
// Lamps on the roofs of the space centre's tall buildings.
//
// The buildings are tall enough to need obstruction lights, not floodlights, so we
// put our own lamps on the extremes of the roof we find - the four corners of a
// wide roof, or its middle when it is narrow.
//
// Finding a building's roof is the awkward part.  The models are prefabs with
// several meshes, some of them not rendered at all, so only the enabled meshes
// count, and of those only the topmost: their highest vertices are the roof.  A
// mesh that cannot be read stands in with the top corners of its box.
//
// Whether anything is lit is left to the sun: the lamps fade in as it sets and
// out as it rises, and stay dark in the map view.
//

using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NaturalLight
{
	/// <summary>
	/// Places red lamps on the roofs of tall space-centre facilities and drives them every frame.
	/// LateUpdate decides whether the lamps may shine, runs up to six Look passes that measure each
	/// facility once, and fades one shared level toward its target. Look makes a Mark for each lamp
	/// with its renderer hidden. Face runs before each camera culls and turns and sizes only the
	/// lamps LateUpdate left enabled. OnDestroy unhooks Face and destroys the lamps, which hang
	/// under the facilities rather than under this object.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.EveryScene, false)]
	public sealed class Beacons : MonoBehaviour
	{
		/// <summary>How tall a thing must be before it is worth lighting.</summary>
		const float Tall = 40;

		/// <summary>From which height the beacons flash rather than burn steady.</summary>
		const float Flashing = 75;

		/// <summary>A roof narrower than this gets one lamp in its middle rather than
		/// four at its corners.</summary>
		const float Wide = 18;

		/// <summary>
		/// One entry per lamp created by Look, walked by both LateUpdate and Face.
		/// </summary>
		readonly List<Mark> marks = new List<Mark>();
		/// <summary>
		/// Facilities already measured, so a later look never lights a building twice; one with no
		/// visible meshes is not added and is tried again.
		/// </summary>
		readonly HashSet<Transform> measured = new HashSet<Transform>();

		float nextLook = 3;
		/// <summary>
		/// Current fade level from 0 to 1, shared by every lamp.
		/// </summary>
		float on;
		int looks;

		void Awake()
		{
			// Camera.onPreCull is static, so it must be removed in OnDestroy or it would keep
			// calling a destroyed object.
			Camera.onPreCull += Face;
		}

		void OnDestroy()
		{
			Camera.onPreCull -= Face;
			foreach (Mark b in marks)
				if (b.At != null) Destroy(b.At.gameObject);
			marks.Clear();
			Report = "";
		}

		/// <summary>
		/// Whether t is one of this mod's objects (named "Natural Light ..."), or under one,
		/// below the facility.
		/// </summary>
		static bool Ours(Transform t, Transform facility)
		{
			for (; t != null && t != facility; t = t.parent)
				if (t.name.StartsWith("Natural Light")) return true;
			return false;
		}

		void Look()
		{
			PSystemSetup setup = PSystemSetup.Instance;
			if (setup == null || setup.SpaceCenterFacilities == null) return;

			Material glow = Floodlights.Glow();
			Mesh patch = Floodlights.Card();
			// Returning here marks nothing as measured, so a later look can still light every
			// building.
			if (glow == null || patch == null) return;

			StringBuilder summary = new StringBuilder();
			foreach (PSystemSetup.SpaceCenterFacility s in setup.SpaceCenterFacilities)
			{
				Transform facility = (s != null) ? s.facilityTransform : null;
				if (facility == null || !facility.gameObject.activeInHierarchy || measured.Contains(facility)) continue;

				bool any = false;
				Bounds all = new Bounds();
				List<Vector3> eaves = new List<Vector3>();
				float top = float.MinValue;
				// Passing false skips inactive children.
				foreach (MeshFilter filter in facility.GetComponentsInChildren<MeshFilter>(false))
				{
					Mesh mesh = (filter != null) ? filter.sharedMesh : null;
					Renderer seen = (filter != null) ? filter.GetComponent<Renderer>() : null;
					// Meshes without a renderer, with a disabled one, drawn as particles, or of this
					// mod's own lamps and rigs hung under the facility do not count towards the roof
					// or the height.
					if (mesh == null || seen == null || !seen.enabled || seen is ParticleSystemRenderer || Ours(filter.transform, facility)) continue;

					// Maps mesh space into the facility's own space, so all heights are measured
					// in one frame.
					Matrix4x4 into = facility.worldToLocalMatrix * filter.transform.localToWorldMatrix;
					Bounds box = mesh.bounds;
					Bounds inside = new Bounds();
					for (int i = 0; i < 8; i++)
					{
						// Bits of i pick the sign on each axis; i = 5 (binary 101) gives the
						// corner (+x, -y, +z).
						Vector3 corner = box.center + Vector3.Scale(box.extents, new Vector3((i & 1) == 0 ? -1 : 1f, (i & 2) == 0 ? -1 : 1f, (i & 4) == 0 ? -1 : 1f));
						Vector3 point = into.MultiplyPoint3x4(corner);
						if (i == 0) inside = new Bounds(point, Vector3.zero);
						else inside.Encapsulate(point);
					}
					if (!any)
					{
						all = inside;
						any = true;
					}
					else all.Encapsulate(inside);

					// Meshes whose top lies within 0.5 of the highest so far add their eaves; one
					// that rises more than 0.5 above it throws earlier ones away. With tops of 40,
					// 40.3 and then 45, only the 45 mesh's points remain.
					if (inside.max.y > top - 0.5f)
					{
						if (inside.max.y > top + 0.5f) eaves.Clear();
						top = Mathf.Max(top, inside.max.y);
						eaves.AddRange(RoofOf(mesh, into, inside));
					}
				}
				if (!any) continue;
				measured.Add(facility);

				// Height spans the whole box of visible meshes, not only what stands above ground.
				float height = all.max.y - all.min.y;
				summary.Append(s.name).Append(' ').Append(height.ToString("F0")).Append(" m");
				// Buildings that are skipped are still named in the report, with their height.
				if (height < Tall || height > 160 || eaves.Count == 0 || s.name.IndexOf("Flag", System.StringComparison.OrdinalIgnoreCase) >= 0)
				{
					summary.Append("; ");
					continue;
				}

				Vector3 low = eaves[0], high = eaves[0];
				foreach (Vector3 point in eaves)
				{
					low = Vector3.Min(low, point);
					high = Vector3.Max(high, point);
				}

				List<Vector3> perches = new List<Vector3>();
				// Both spans must exceed Wide: a 30 by 20 roof gets four lamps and a 30 by 10 roof
				// gets one. Each corner of the roof's rectangle takes the eave point nearest to it
				// across the ground.
				if (high.x - low.x > Wide && high.z - low.z > Wide)
					foreach (Vector3 wanted in new Vector3[]
					{
						new Vector3(low.x, 0, low.z), new Vector3(high.x, 0, low.z), new Vector3(low.x, 0, high.z), new Vector3(high.x, 0, high.z)
					})
					{
						Vector3 nearest = eaves[0];
						float best = float.MaxValue;
						foreach (Vector3 point in eaves)
						{
							float away = (point.x - wanted.x) * (point.x - wanted.x) + (point.z - wanted.z) * (point.z - wanted.z);
							if (away < best)
							{
								best = away;
								nearest = point;
							}
						}
						perches.Add(nearest);
					}
				else
				{
					Vector3 mid = Vector3.zero;
					foreach (Vector3 point in eaves) mid += point;
					mid /= eaves.Count;
					// The middle is the mean of the eave points, raised to the roof height.
					perches.Add(new Vector3(mid.x, top, mid.z));
				}

				bool rapid = height >= Flashing;
				foreach (Vector3 at in perches)
				{
					GameObject lamp = new GameObject("Natural Light beacon on " + s.name) { layer = 15 };
					lamp.transform.SetParent(facility, false);
					// Lifted 0.4 above the roof in the facility's local units.
					lamp.transform.localPosition = at + Vector3.up * 0.4f;

					lamp.AddComponent<MeshFilter>().sharedMesh = patch;
					MeshRenderer shown = lamp.AddComponent<MeshRenderer>();
					shown.sharedMaterial = glow;
					shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
					shown.receiveShadows = false;
					// Hidden until LateUpdate finds it bright enough.
					shown.enabled = false;
					// A random phase from 0 to 1 keeps a building's flashing lamps out of step.
					marks.Add(new Mark { At = lamp.transform, Shows = shown, Flashes = rapid, Phase = Random.value });
				}
				summary.Append(": ").Append(perches.Count).Append(rapid ? " flashing" : " steady").Append("; ");
			}
			if (summary.Length > 0) Report = "Buildings: " + summary.ToString().TrimEnd(' ', ';');
		}

		public static string Report = "";

		/// <summary>
		/// Returns the mesh's vertices, in facility space, that lie within 0.5 of its highest one.
		/// If the mesh is unreadable or gives no vertices, the four top corners of the box are
		/// returned instead.
		/// </summary>
		static IEnumerable<Vector3> RoofOf(Mesh mesh, Matrix4x4 into, Bounds box)
		{
			var eaves = new List<Vector3>();
			if (mesh.isReadable)
			{
				Vector3[] vertices = mesh.vertices;
				float highest = float.MinValue;
				Vector3[] points = new Vector3[vertices.Length];
				for (int i = 0; i < vertices.Length; i++)
				{
					points[i] = into.MultiplyPoint3x4(vertices[i]);
					highest = Mathf.Max(highest, points[i].y);
				}
				for (int i = 0; i < points.Length; i++)
					if (points[i].y > highest - 0.5f) eaves.Add(points[i]);
				if (eaves.Count > 0) return eaves;
			}

			// No readable mesh - the top corners of its box stand in.
			eaves.Add(new Vector3(box.min.x, box.max.y, box.min.z));
			eaves.Add(new Vector3(box.max.x, box.max.y, box.min.z));
			eaves.Add(new Vector3(box.min.x, box.max.y, box.max.z));
			eaves.Add(new Vector3(box.max.x, box.max.y, box.max.z));
			return eaves;
		}

		void LateUpdate()
		{
			// A RedLamps value of null counts as allowed.
			bool shining = Daylight.Near && Daylight.Body != null && Daylight.On
				&& (Daylight.RedLamps == null || (bool)Daylight.RedLamps)
				&& !MapView.MapIsEnabled;
			// The buildings may come in late, so up to six looks, five seconds apart.
			if (shining && looks < 6 && Time.timeSinceLevelLoad > nextLook)
			{
				nextLook = Time.timeSinceLevelLoad + 5;
				looks++;
				Look();
			}
			// SunUp at 0.05 gives 0 and at -0.035 gives 1; halfway, at 0.0075, it gives 0.5.
			float want = shining ? Mathf.InverseLerp(0.05f, -0.035f, Daylight.SunUp) : 0;
			// Moves 0.45 per second, with each step capped at 0.1 s, so a full fade takes about
			// 2.2 s. When not shining, the level drops to zero at once.
			on = shining ? Mathf.MoveTowards(on, want, Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 0.45f) : 0;

			float t = Time.time;
			// A flashing lamp runs a two-second cycle and is lit for about half of it,
			// each at its own phase so that a building's lamps do not agree.
			foreach (Mark b in marks)
			{
				if (b.At == null || b.Shows == null) continue;

				float now = on;
				if (b.Flashes)
				{
					float phase = Mathf.Repeat(t * 0.5f + b.Phase, 1);
					// Brightness ramps up over the first 0.1 of the phase and falls away between
					// 0.45 and 0.57, so at phase 0.3 the lamp is at full level.
					now *= Mathf.SmoothStep(0, 1, phase / 0.1f) * (1 - Mathf.SmoothStep(0, 1, (phase - 0.45f) / 0.12f));
				}

				bool lit = now > 0.01f;
				// The renderer is toggled only when its state changes.
				if (b.Shows.enabled != lit) b.Shows.enabled = lit;
				if (!lit) continue;

				float gain = (b.Flashes ? 2.4f : 1.3f) * now;
				// One block is reused for every lamp and its colour is rewritten before each use.
				// A flashing lamp at full level has gain 2.4, which gives a red channel of 1.2.
				block.SetColor("_TintColor", new Color(Red.r * gain * 0.5f, Red.g * gain * 0.5f, Red.b * gain * 0.5f, 0.5f));
				b.Shows.SetPropertyBlock(block);
			}
		}

		// Turns every lamp to the camera and keeps it at least 1.4 m across (2.4 m when
		// flashing), or 7 pixels (11 when flashing) from afar.
		void Face(Camera cam)
		{
			// Nothing is done while the lamps are dark.
			if (cam == null || marks.Count == 0 || on <= 0) return;
			string name = cam.name;
			if (name != "Camera 00" && name != "Camera 01") return;
			Transform eye = cam.transform;
			// Height of one pixel at unit distance. With a 60° field of view and 1080 pixels this
			// is about 0.00107, so a steady lamp 1000 m away is sized about 7.5 m.
			float per = 2 * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(cam.pixelHeight, 1);
			foreach (Mark b in marks)
			{
				if (b.At == null || !b.Shows.enabled) continue;
				float distance = (b.At.position - eye.position).magnitude;
				b.At.rotation = eye.rotation;
				float size = Mathf.Max(b.Flashes ? 2.4f : 1.4f, distance * per * (b.Flashes ? 11 : 7));
				Vector3 scale = (b.At.parent != null) ? b.At.parent.lossyScale : Vector3.one;
				// Dividing by the parent's scale gives the lamp that size in world units whatever
				// the facility's scale; the 0.0001 floor avoids dividing by zero.
				b.At.localScale = new Vector3(size / Mathf.Max(scale.x, 0.0001f), size / Mathf.Max(scale.y, 0.0001f), size / Mathf.Max(scale.z, 0.0001f));
			}
		}

		/// <summary>
		/// One lamp: its transform, its renderer, whether it flashes, and its phase offset within
		/// the flash cycle.
		/// </summary>
		sealed class Mark
		{
			public Transform At;
			public Renderer Shows;
			public bool Flashes;
			public float Phase;
		}

		static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

		static readonly Color Red = new Color(1, 0.09f, 0.03f);
	}
}
