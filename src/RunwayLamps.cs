/*
 * Scans the runways and launch sites near the player for renderers that glow, and keeps one row
 * per renderer. LateUpdate drives it all: it calls Look a few times to fill the rows, eases each
 * row's brightness towards its clock or the sun, builds the row's rig the first time the row is
 * lit, and tints the rig through a shared property block. Nearest then places a handful of point
 * lights at the lit lamps closest to the active vessel. Face is hooked to Camera.onPreCull and
 * turns the halo cards towards each camera. It does nothing for a row until Build has filled the
 * row's Lamps and GlowCorners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight
{
	// Lamps: each runway / launch site's own glowing lamps, found in the place's renderers as they are.
	// Each lamp gets a pool of light on the ground and a halo facing the camera, both lit by the place's own clock,
	// and the few lamps nearest the active vessel get a real light each.
	[KSPAddon(KSPAddon.Startup.EveryScene, false)]
	public sealed class RunwayLamps : MonoBehaviour
	{
		// One row per renderer with glowing lamps
		sealed class Row
		{
			/// <summary>
			/// The place's name and the renderer's object name, used only to name the rig.
			/// </summary>
			public string Name;
			/// <summary>
			/// The renderer's own transform. The spots, the along direction and the rig all hang
			/// off it, so they follow it if it moves, and if it is destroyed the row ends.
			/// </summary>
			public Transform At;
			public Renderer Shown;
			public Vector3[] Spots;	// each lamp's spot, local to At
			public Vector3 Along;	// which way is along the place, local to At, to lay each pool that way
			/// <summary>
			/// The camera's right and up in the glow object's space when the cards were last
			/// turned. Together with FacedFrom they let Face skip a row whose view has not changed.
			/// </summary>
			public Vector3 FacedRight;
			public Vector3 FacedUp;
			public Vector3[] Lamps;	// each lamp's middle in the rig's space, where the halo turns towards the camera
			public float[] Sizes;	// each lamp's own pool and halo size, from its own glowing area
			public GameObject Rig;
			public MeshRenderer Pools;
			public MeshRenderer Glows;
			public Mesh GlowMesh;
			/// <summary>
			/// The halo mesh's vertex array, four corners per lamp in the order the triangles use,
			/// rewritten in place by Face.
			/// </summary>
			public Vector3[] GlowCorners;
			public TimeOfDayAnimation Clock;	// the lamps' own clock
			public float On;	// how lit, eased each frame
			/// <summary>
			/// Starts far away so that the first Face call always turns the cards.
			/// </summary>
			public Vector3 FacedFrom = new Vector3(float.MaxValue, 0, 0);
		}

		/// <summary>
		/// Grows as Look finds lamps and is only emptied in OnDestroy; a row whose place is gone
		/// stays in the list with no rig.
		/// </summary>
		readonly List<Row> rows = new List<Row>();
		/// <summary>
		/// Every renderer already scanned, glowing or not, so a later Look never reads it again or
		/// makes a second row for it, even when a facility and a launch site share objects.
		/// </summary>
		readonly HashSet<Renderer> looked = new HashSet<Renderer>();
		/// <summary>
		/// The same number also limits how many levels IsLamp climbs.
		/// </summary>
		const int Nearby = 6; // that many real lights at once, nearest the vessel
		readonly Light[] near = new Light[Nearby];

		/// <summary>
		/// The first look comes two seconds after the level loads; looks counts them, up to six.
		/// </summary>
		float nextLook = 2f; int looks;

		void Awake()
		{
			Daylight.Setup();
			// Camera.onPreCull is static, so Face is called for every camera until OnDestroy
			// unhooks it.
			Camera.onPreCull += Face;
			// Anything left behind by an earlier copy: its pools and halo as well as its rig
			var stale = FindObjectsOfType<MeshRenderer>();
			foreach (var renderer in stale)
			{
				if (renderer != null && renderer.name.StartsWith("Natural Light runway lamps"))
				{
					// When the renderer's parent is one of these rigs the whole rig goes;
					// otherwise only the lone object goes.
					Destroy(renderer.transform.parent != null && renderer.transform.parent.name.StartsWith("Natural Light runway lamps") ? renderer.transform.parent.gameObject : renderer.gameObject);
				}
			}
		}

		void OnDestroy()
		{
			Camera.onPreCull -= Face;
			foreach (var row in rows) if (row.Rig != null) Destroy(row.Rig);
			rows.Clear();
			foreach (var light in near) if (light != null) Destroy(light.gameObject);
			Report = "";
		}

		// What the lamps are doing, for tests
		public static string Report = "";

		// The lamps' colour - a warm white
		static readonly Color Lamp = new Color(1f, 0.9f, 0.74f);

		// A lamp is a renderer with "light" in its own name or in one of its few nearest parents', below the place
		static bool IsLamp(Transform t, Transform place)
		{
			// Checks the renderer itself and then up to five parents, but never the place itself,
			// so a place with "light" in its name does not make all of its renderers lamps. For
			// example, a mesh under "RunwayLights" under the place is found at the second step.
			for (int up = 0; t != null && t != place && up < Nearby; up++, t = t.parent)
				if (t.name.IndexOf("light", StringComparison.OrdinalIgnoreCase) >= 0) return true;
			return false;
		}


		void Look()
		{
			var setup = PSystemSetup.Instance;
			if (setup == null || Daylight.Body == null) return; // the place is still coming to

			var places = new List<KeyValuePair<Transform, string>>(); // each runway / launch site, and its own name
			// Each list is read in its own try, so if one fails the places from the other are
			// still kept.
			try { if (setup.SpaceCenterFacilities != null) foreach (var facility in setup.SpaceCenterFacilities) if (facility != null && facility.facilityTransform != null) places.Add(new KeyValuePair<Transform, string>(facility.facilityTransform, facility.name)); } catch (Exception) { }
			try { if (setup.LaunchSites != null) foreach (var site in setup.LaunchSites) if (site != null && site.launchSiteTransform != null) places.Add(new KeyValuePair<Transform, string>(site.launchSiteTransform, site.name)); } catch (Exception) { }

			var here = (Vector3)Daylight.Here;
			foreach (var found in places)
			{
				var at = found.Key;
				if (!at.gameObject.activeInHierarchy) continue;
				if ((at.position - here).sqrMagnitude > 3.6e7f) continue; // only places within six kilometres

				float started = Time.realtimeSinceStartup;
				var glowing = new List<KeyValuePair<Renderer, List<GlowMap.Bit>>>(); // each renderer with the spots where it glows
				foreach (var renderer in at.GetComponentsInChildren<Renderer>(true))
				{
					// The renderer is marked as looked before its materials are read, so one that
					// turns out to have no glow is not read again.
					if (renderer == null || renderer is ParticleSystemRenderer || looked.Contains(renderer) || !IsLamp(renderer.transform, at)) continue;
					looked.Add(renderer);
					var bits = new List<GlowMap.Bit>();
					var materials = renderer.sharedMaterials;
					for (int m = 0; m < materials.Length; m++)
						if (GlowMap.Glows(materials[m])) GlowMap.Find(renderer, m, 4000, bits);
					if (bits.Count > 0) glowing.Add(new KeyValuePair<Renderer, List<GlowMap.Bit>>(renderer, GlowMap.Spots(bits, 2.5f)));
				}
				// A place with no glowing renderer is dropped here, before the median below, which
				// needs at least one area.
				if (glowing.Count == 0) continue;

				// The spots, the size of each and how the place lies
				var all = new List<Vector3>();
				var areas = new List<float>();
				foreach (var pair in glowing) foreach (var bit in pair.Value) { all.Add(bit.At); areas.Add(bit.Area); }
				areas.Sort(); // the median size is this place's reference, so a lamp bigger than the rest gets a bigger pool
				// For example, areas 1, 2 and 9 sort with index 3/2 = 1, giving a median of 2. The
				// floor keeps the division below from using zero.
				float typical = Mathf.Max(areas[areas.Count / 2], 0.0001f);
				// Every pool then lies at the same angle along the place
				Vector3 outward = (all[0] - (Vector3)Daylight.Body.position).normalized;
				Vector3 up = Vector3.ProjectOnPlane(Daylight.Body.transform.up, outward).normalized;
				Vector3 along = GlowMap.Lengthwise(all, outward, up);

				// One row per renderer; its rig is built only once it is lit
				foreach (var pair in glowing)
				{
					var shown = pair.Key;
					var shownAt = shown.transform;
					var row = new Row{Name = found.Value + "/" + shownAt.name, At = shownAt, Shown = shown,
						Spots = new Vector3[pair.Value.Count], Sizes = new float[pair.Value.Count]};
					// Spots are stored in the renderer's own space so the row follows the
					// renderer. Each size is the square root of the lamp's area over the median,
					// kept within 0.8 to 1.8: with a median of 2, an area of 4.5 gives 1.5, an
					// area of 9 gives 2.12 and clamps to 1.8, and an area of 1 gives 0.71 and
					// rises to 0.8.
					for (int i = 0; i < pair.Value.Count; i++) { row.Spots[i] = shownAt.InverseTransformPoint(pair.Value[i].At); row.Sizes[i] = Mathf.Clamp(Mathf.Sqrt(pair.Value[i].Area / typical), 0.8f, 1.8f); }
					row.Along = shownAt.InverseTransformDirection(along);
					row.Clock = ClockOf(shownAt);
					rows.Add(row);
				}
				Keystone.Kit.Log("Natural Light", "the lamps of " + found.Value + ": " + all.Count + " in " + glowing.Count + " meshes, found in " + Mathf.RoundToInt(1000f * (Time.realtimeSinceStartup - started)) + " ms");
			}
		}

		// The clock whose light these lamps are: on the object or the nearest one above it
		static TimeOfDayAnimation ClockOf(Transform at)
		{
			// Starts at the object itself and climbs to the root. With no clock found, the row
			// follows the sun's height in LateUpdate.
			for (var up = at; up != null; up = up.parent)
			{
				var clock = up.GetComponent<TimeOfDayAnimation>();
				if (clock != null) return clock;
			}
			return null;
		}

		// The pools' half sizes along and across the place, and the halo's material, made once
		const float PoolAlong = 15f;
		const float PoolAcross = 10f;
		static Material halo;
		const float PoolLight = 0.5f;
		const float GlowLight = 0.22f;	// the halo's brightness

		static Material Halo()
		{
			// Made once and kept in a static field, so it is shared by every row and outlives this
			// component.
			if (halo != null) return halo;
			var shader = Pools.Additive();
			if (shader == null) return null; // without the additive shader there is no halo
			const int n = 64;
			var texture = new Texture2D(n, n, TextureFormat.RGBA32, true);
			texture.wrapMode = TextureWrapMode.Clamp;
			texture.name = "Natural Light lamp glow";
			var pixels = new Color32[n * n];
			for (int y = 0; y < n; y++)
				for (int x = 0; x < n; x++)
				{
					// u and v run from -1 to 1 across the card, sampled at pixel centres, so r is
					// 0 at the middle and 1 at the middle of each edge.
					float u = (x + 0.5f) / n * 2f - 1f;
					float v = (y + 0.5f) / n * 2f - 1f;
					float r = Mathf.Sqrt(u * u + v * v);
					// A bright core and a softer skirt
					float glow = 0.5f * Mathf.Exp(-(r / 0.09f) * (r / 0.09f)) + 0.5f / (1f + (r / 0.18f) * (r / 0.18f));
					glow *= 1f - Pools.Ramp(0.6f, 1f, r); // gone by the card's edge
					byte a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(glow));
					pixels[x + y * n] = new Color32(a, a, a, 255);
				}
			texture.SetPixels32(pixels);
			// Builds the mipmaps and frees the CPU copy of the pixels, so the texture cannot be
			// written again.
			texture.Apply(true, true);
			halo = new Material(shader){mainTexture = texture};
			halo.name = "Natural Light lamp glow";
			return halo;
		}

		// A row's pools and halos: for each lamp a pool laid on the ground and a card for its halo
		void Build(Row row)
		{
			var body = Daylight.Body;
			row.Rig = new GameObject("Natural Light runway lamps at " + row.Name);
			// Parented with its local pose reset, so the rig sits at the renderer's origin and
			// moves with it.
			row.Rig.transform.SetParent(row.At, false);

			// The lamps where they are, and the ways along and across the place at them
			var centre = Vector3.zero;
			var lamps = new List<Vector3>();
			foreach (var spot in row.Spots) { var at = row.At.TransformPoint(spot); lamps.Add(at); centre += at; }
			centre /= lamps.Count;
			// Up is the body's radius through the lamps' average position, and along is the stored
			// direction laid flat against it, so every pool lies on the ground and points along
			// the place.
			var up = (centre - (Vector3)body.position).normalized;
			var along = Vector3.ProjectOnPlane(row.At.TransformDirection(row.Along), up).normalized;
			var across = Vector3.Cross(up, along);

			// Each lamp's pool on the ground
			var toRig = row.Rig.transform.worldToLocalMatrix;
			var pointsL = new List<Vector3>();
			var uv = new List<Vector2>();
			var color = new List<Color>();
			var tris = new List<int>();
			for (int i = 0; i < lamps.Count; i++)
			{
				var at = lamps[i];
				float height = float.NaN;
				float size = row.Sizes[i]; // a lamp bigger than the rest gets a bigger pool
				// Half sizes of 15 and 10 metres scaled by the lamp's size: a lamp of size 1.5
				// gets a pool 45 metres long and 30 metres across.
				var halfAlong = along * (PoolAlong * size);
				var halfAcross = across * (PoolAcross * size);
				// Every pool goes into the same lists, so one mesh holds all of the row's pools.
				Pools.Lay(at - halfAlong - halfAcross, at - halfAlong + halfAcross, at + halfAlong + halfAcross, at + halfAlong - halfAcross, up, 4, toRig, height, pointsL, uv, color, tris, 1f);
			}

			var additive = Pools.Round();
			// Without this material the row gets no pools, only halos.
			if (additive != null) row.Pools = Pools.Show("Natural Light runway lamps' pools", row.Rig.transform,
				Pools.Make("Natural Light runway lamps' pools", pointsL, uv, color, tris), additive);

			// The halos
			var material = Halo();
			if (material != null)
			{
				int count = lamps.Count;
				var corners = new List<Vector3>(); // each card's corners, turned to the camera in Face
				var cornersUv = new List<Vector2>();
				var cornersColor = new List<Color>();
				var cornersTris = new List<int>();
				Bounds bounds = new Bounds();
				for (int i = 0; i < count; i++)
				{
					var lamp = toRig.MultiplyPoint3x4(lamps[i]);
					// The bounds start at the first lamp rather than at the origin, so the origin
					// is not wrapped in.
					if (i == 0) bounds = new Bounds(lamp, Vector3.zero);
					else bounds.Encapsulate(lamp);
					for (int corner = 0; corner < 4; corner++)
					{
						corners.Add(lamp); // all four at the lamp until Face spreads them
						// The halo's alpha is 0.6 times the size, so sizes 0.8 to 1.8 give 0.48 to
						// 1; any size above about 1.67 clamps to 1.
						cornersColor.Add(new Color(1, 1, 1, Mathf.Clamp01(0.6f * row.Sizes[i])));
					}
					cornersUv.Add(new Vector2(0, 0));
					cornersUv.Add(new Vector2(1, 0));
					cornersUv.Add(new Vector2(1, 1));
					cornersUv.Add(new Vector2(0, 1));
					int corner4 = i * 4;
					// Each card gets both windings, so it shows from either side.
					cornersTris.Add(corner4);
					cornersTris.Add(corner4 + 2);
					cornersTris.Add(corner4 + 1);
					cornersTris.Add(corner4);
					cornersTris.Add(corner4 + 3);
					cornersTris.Add(corner4 + 2);
					cornersTris.Add(corner4);
					cornersTris.Add(corner4 + 1);
					cornersTris.Add(corner4 + 2);
					cornersTris.Add(corner4);
					cornersTris.Add(corner4 + 2);
					cornersTris.Add(corner4 + 3);
				}
				row.GlowMesh = Pools.Make("Natural Light runway lamps' glow", corners, cornersUv, cornersColor, cornersTris);
				// Rewritten as the camera moves, with bounds wide enough for the cards
				row.GlowMesh.MarkDynamic();
				// The stored vertices all sit at the lamps, so the bounds are set by hand. Expand
				// adds 80 to the box's size, which is 40 on each side, in the rig's units.
				bounds.Expand(80f);
				row.GlowMesh.bounds = bounds;
				row.GlowCorners = corners.ToArray();
				row.Lamps = new Vector3[count];
				// The lamp middles in the rig's space, the same points the cards start at; Face
				// turns the cards around them.
				for (int i = 0; i < count; i++) row.Lamps[i] = toRig.MultiplyPoint3x4(lamps[i]);
				row.Glows = Pools.Show("Natural Light runway lamps' glow", row.Rig.transform, row.GlowMesh, material);
			}
		}

		static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

		void LateUpdate()
		{
			// All of these must hold for the lamps to show; when any of them fails, every row's On
			// drops straight to 0.
			bool wanted = Daylight.Near && Daylight.Body != null && Daylight.On
				&& Daylight.Runway != null && Daylight.Runway && !MapView.MapIsEnabled;
			// Look for new lamps a handful of times, not every frame
			if (wanted && looks < 6 && Time.timeSinceLevelLoad > nextLook) { nextLook = Time.timeSinceLevelLoad + 5f; looks++; Look(); }

			float strength = Daylight.RunwayLight != null ? Daylight.RunwayLight : 1f;

			// Without a clock, the lamps follow the sun: 0 in daylight, 1 once it is down
			float evening = Mathf.InverseLerp(0.03f, -0.02f, Daylight.SunUp);
			int shining = 0;
			int count = 0;
			foreach (var row in rows)
			{
				// The row is skipped from then on; its renderers stay in looked, so it is never
				// rebuilt.
				if (row.At == null) { if (row.Rig != null) Destroy(row.Rig); row.Rig = null; continue; } // its place is gone
				// Only lamps whose renderer is shown and that are within eight kilometres
				bool glowing = row.Shown != null && row.Shown.enabled && row.Shown.gameObject.activeInHierarchy;
				// Places are scanned only within six kilometres but stay lit out to eight.
				glowing &= (row.At.position - (Vector3)Daylight.Here).sqrMagnitude < 8000f * 8000f;

				// How lit: the lamps' own clock, or the sun where there is no clock
				float target = wanted && glowing ? (row.Clock != null ? Mathf.Clamp01(row.Clock.emissiveColor.a) : evening) : 0;
				// Eased by 0.6 per second, with each frame's step capped at 0.1 s so a long frame
				// moves it by at most 0.06; going from 0 to 1 takes about 1.7 s.
				row.On = wanted ? Mathf.MoveTowards(row.On, target, Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 0.6f) : 0;

				bool on = row.On > 0.002f;
				// The rig, its meshes and the halo material are made on the first frame that the
				// row rises past 0.002, so unlit places cost nothing.
				if (on && row.Rig == null) Build(row); // built only once it is first lit
				if (row.Rig == null) continue;

				float light;
				if (row.Pools != null) row.Pools.enabled = on;
				if (row.Glows != null) row.Glows.enabled = on;
				if (on)
				{
					count++;
					shining += row.Spots.Length; // the lamps, not the meshes
					light = row.On * strength;
					block.Clear();
					// The pools' tint is half the lamp colour times the light, which at full light
					// is 0.5, 0.45, 0.37. The block is cleared between the two uses so that
					// neither renderer gets the other's tint.
					block.SetColor("_TintColor", new Color(Lamp.r * PoolLight * light, Lamp.g * PoolLight * light, Lamp.b * PoolLight * light, 0.5f));
					if (row.Pools != null) row.Pools.SetPropertyBlock(block);
					block.Clear();
					block.SetColor("_TintColor", new Color(Lamp.r * GlowLight * light, Lamp.g * GlowLight * light, Lamp.b * GlowLight * light, 0.5f));
					if (row.Glows != null) row.Glows.SetPropertyBlock(block);
				}
			}
			Nearest(wanted, strength);
			Report = count > 0 ? "Runway lamps lighting the ground: " + shining + "." : "";
		}

		// The few lit lamps nearest the active vessel, each with a real light, so the vessel is lit by them
		readonly List<KeyValuePair<float, Vector3>> close = new List<KeyValuePair<float, Vector3>>();
		void Nearest(bool wanted, float strength)
		{
			close.Clear();
			// Only in flight, once Daylight reports the flight ready; otherwise close stays empty
			// and every light is turned off below.
			var vessel = wanted && HighLogic.LoadedSceneIsFlight && Daylight.FlightReady ? FlightGlobals.ActiveVessel : null;
			if (vessel != null)
			{
				var here = (Vector3)vessel.CoM;
				foreach (var row in rows)
				{
					if (row.Rig == null || row.On <= 0.002f || row.At == null) continue; // not built or not lit
					for (int i = 0; i < row.Spots.Length; i++)
					{
						var at = row.At.TransformPoint(row.Spots[i]);
						float away = (at - here).sqrMagnitude;
						// 2430 is in square metres, so lamps within about 49.3 metres of the
						// centre of mass.
						if (away >= 2430f) continue;
						// A little towards the vessel and above the lamp
						close.Add(new KeyValuePair<float, Vector3>(away, at + (here - at).normalized * 0.2f + (Vector3)FlightGlobals.getUpAxis((Vector3d)at) * 0.8f));
					}
				}
				close.Sort((a, b) => a.Key.CompareTo(b.Key));
			}
			float onNow = 0;
			// Every light uses the brightest row's On, not the On of the row its own lamp belongs
			// to.
			foreach (var row in rows) onNow = Mathf.Max(onNow, row.On);
			for (int i = 0; i < Nearby; i++)
			{
				// Slots beyond the lamps found are turned off, not destroyed, and are reused
				// later.
				if (i >= close.Count)
				{
					if (near[i] != null && near[i].enabled) near[i].enabled = false;
					continue;
				}
				if (near[i] == null)
				{
					var gameObject = new GameObject("Natural Light runway lamp " + i);
					var light = gameObject.AddComponent<Light>();
					light.type = LightType.Point;
					light.shadows = LightShadows.None;
					light.renderMode = LightRenderMode.ForceVertex;
					light.cullingMask = Daylight.Lit & ~(1 << 15); // not the halos' layer
					light.color = Lamp;
					near[i] = light;
				}
				var one = near[i];
				one.enabled = true;
				one.transform.position = close[i].Value;
				one.range = 30f + 15f;
				// For example, the brightest row at 0.5 with strength 1 gives an intensity of
				// 0.55.
				one.intensity = 1.1f * onNow * strength;
			}
		}

		/// <summary>
		/// The frame and camera pose that Face last handled; starting at -1 means frame 0 is
		/// handled too.
		/// </summary>
		int facedAt = -1;
		Vector3 facedFrom;
		Vector3 facedRight;
		Vector3 facedUp;

		// Before a camera draws: each halo card turned to face it, sized by its distance
		void Face(Camera camera)
		{
			// Cameras that draw to a texture are left out as well.
			if (camera == null || rows.Count == 0 || camera.targetTexture != null
				|| (camera.cullingMask & (1 << 15)) == 0) return; // only cameras that draw the halos' layer

			var camtf = camera.transform;
			var camFrom = camtf.position;
			var camRight = camtf.right;
			var camUp = camtf.up;
			// Once per frame and camera pose, not again for each camera that sees the same
			if (Time.frameCount == facedAt && camFrom == facedFrom && camRight == facedRight && camUp == facedUp) return;
			facedAt = Time.frameCount;
			facedFrom = camFrom;
			facedRight = camRight;
			facedUp = camUp;
			foreach (var row in rows)
			{
				if (row.Glows == null || !row.Glows.enabled || row.GlowMesh == null || row.Lamps == null) continue;
				var glows = row.Glows.transform;
				var toGlows = glows.worldToLocalMatrix;
				// Only the x scale is read, so the glow object's scale is treated as even on every
				// axis.
				float unscale = 1f / Mathf.Max(glows.lossyScale.x, 0.0001f); // local units per world unit
				var right = toGlows.MultiplyVector(camRight).normalized;
				var up = toGlows.MultiplyVector(camUp).normalized;
				var corners = row.GlowCorners;
				var there = toGlows.MultiplyPoint3x4(camFrom); // the camera in the rig's space
				// A row whose camera moved less than 0.01 units in the row's space and whose axes
				// barely turned keeps last frame's cards.
				if ((there - row.FacedFrom).sqrMagnitude < 1e-4f && Vector3.Dot(right, row.FacedRight) > 0.999999f && Vector3.Dot(up, row.FacedUp) > 0.999999f) continue;
				row.FacedFrom = there;
				row.FacedRight = right;
				row.FacedUp = up;
				for (int i = 0; i < row.Spots.Length; i++)
				{
					var lamp = row.Lamps[i];
					var toCamera = there - lamp;
					float far = toCamera.magnitude * Mathf.Max(glows.lossyScale.x, 0.0001f);
					// The half width is 2% of the world distance, kept between 2.4 and 16 metres,
					// then times the lamp's size: at 500 m this gives 10, which with a size of 1.2
					// becomes 12 m; at 100 m it rises to 2.4, and at 1000 m it is capped at 16.
					float width = Mathf.Clamp(0.02f * far, 2.4f, 16f) * row.Sizes[i] * unscale;
					// The shift is never more than half the distance, so the card always stays
					// between the lamp and the camera.
					var middle = lamp + toCamera.normalized * Mathf.Min(1.6f * width, 0.5f * toCamera.magnitude); // moved a little towards the camera
					var side = right * width;
					var top = up * width;
					corners[i * 4] = middle - side - top;
					corners[i * 4 + 1] = middle + side - top;
					corners[i * 4 + 2] = middle + side + top;
					corners[i * 4 + 3] = middle - side + top;
				}
				// Assigning the array writes the new corners into the mesh, and the same array is
				// reused on the next call.
				row.GlowMesh.vertices = corners;
			}
		}
	}

	// Sets Daylight up once at start, then goes
	[KSPAddon(KSPAddon.Startup.Instantly, true)]
	public sealed class LightAtStart : MonoBehaviour
	{
		/// <summary>
		/// RunwayLamps.Awake also calls Daylight.Setup in every scene; this copy runs once at
		/// startup, before any scene, and then removes its own object.
		/// </summary>
		void Awake()
		{
			Daylight.Setup();
			Destroy(gameObject);
		}
	}
}
