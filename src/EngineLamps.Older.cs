using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight
{
	// The exhaust of the running engines of the loaded vessels nearby, and what it
	// lights on the ground and on the vessels alongside. Three lamps only, for the
	// strongest clusters of engines; the weaker ones add their power to the nearest of
	// those. Nothing is attached to any vessel. Off while the Engine Lighting mod is
	// installed.
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class EngineLamps : MonoBehaviour
	{
		const int Most = 3;
		const int Full = 2;
		const int Along = 3;
		const int Round = 3;

		readonly Light[] lamps = new Light[Most];
		readonly Light[] soft = new Light[Full * (Along + Round)];
		readonly float[] shown = new float[Most];
		readonly List<ModuleEngines> engines = new List<ModuleEngines>();
		readonly List<Group> groups = new List<Group>();
		float nextLook;
		bool others;

		public static string Report = "";

		// The flames, filled while these lamps are lit.
		public struct Flame
		{
			public Vector3 At;
			public Color Light;
			public float Reach;
		}
		public static readonly List<Flame> Flames = new List<Flame>();

		sealed class Group
		{
			public Vector3 At;
			public Vector3 Along;
			public float Power;
			public Color Tint;
			public float Side;
		}

		void Awake()
		{
			Daylight.Setup();
			foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
				if (loaded.name != null && loaded.name.Equals("EngineLight", StringComparison.OrdinalIgnoreCase))
					others = true;
			if (others)
				Keystone.Kit.Log("Natural Light", "engine light is left to the Engine Lighting mod, which is installed");
		}

		void OnDestroy()
		{
			foreach (Light lamp in lamps)
				if (lamp != null)
					Destroy(lamp.gameObject);
			foreach (Light lamp in soft)
				if (lamp != null)
					Destroy(lamp.gameObject);
			Flames.Clear();
			Report = "";
		}

		// What an engine burning this propellant casts, and how bright it is for its
		// thrust.
		static Color TintOf(ModuleEngines engine, out float bright)
		{
			bool solid = false, cold = false, mono = false, oxidizer = false, jet = false, fuel = false;
			foreach (Propellant p in engine.propellants)
			{
				string n = p.name;
				if (n == "SolidFuel") solid = true;
				else if (n == "XenonGas") cold = true;
				else if (n == "MonoPropellant") mono = true;
				else if (n == "Oxidizer") oxidizer = true;
				else if (n == "IntakeAir") jet = true;
				else if (n == "LiquidFuel") fuel = true;
			}
			bright = 1f;
			if (solid) { bright = 1.25f; return new Color(1f, 0.84f, 0.58f); }
			if (cold) { bright = 0.5f; return new Color(0.45f, 0.8f, 1f); }
			if (mono) { bright = 0.6f; return new Color(1f, 0.92f, 0.78f); }
			if (jet) { bright = 0.45f; return new Color(1f, 0.62f, 0.32f); }
			if (fuel && !oxidizer) { bright = 0.7f; return new Color(1f, 0.5f, 0.25f); }
			return new Color(1f, 0.7f, 0.4f);
		}

		static void Fade(Light lamp, float left)
		{
			if (lamp == null || !lamp.enabled)
				return;
			if (left <= 0f)
				lamp.enabled = false;
			else
				lamp.intensity *= left;
		}

		// A point light casting no shadows, on the layers that are lit.
		Light Lamp(string name, bool costly)
		{
			Light lamp = new GameObject(name).AddComponent<Light>();
			lamp.type = LightType.Point;
			lamp.shadows = LightShadows.None;
			lamp.renderMode = costly ? LightRenderMode.ForcePixel : LightRenderMode.ForceVertex;
			lamp.cullingMask = Daylight.Lit;
			return lamp;
		}

		void LateUpdate()
		{
			bool on = !others && Daylight.On && Daylight.Engines != null && Daylight.Engines && FlightGlobals.ready && FlightGlobals.ActiveVessel != null && !MapView.MapIsEnabled;
			groups.Clear();
			if (on)
			{
				Vessel ship = FlightGlobals.ActiveVessel;
				if (Time.realtimeSinceStartup > nextLook)
				{
					// Collecting the engines of every vessel walks their part lists, so it is
					// redone after a short pause, not every frame.
					nextLook = Time.realtimeSinceStartup + 0.5f;
					engines.Clear();
					Vector3 origin = ship.transform.position;
					foreach (Vessel vessel in FlightGlobals.VesselsLoaded)
					{
						if (vessel == null || !vessel.loaded || (vessel.transform.position - origin).sqrMagnitude > 1500f * 1500f)
							continue;
						foreach (Part piece in vessel.parts)
						{
							if (piece == null)
								continue;
							foreach (ModuleEngines engine in piece.FindModulesImplementing<ModuleEngines>())
								engines.Add(engine);
						}
					}
				}
				Transform self = ship.transform;
				foreach (ModuleEngines engine in engines)
				{
					if (engine == null || engine.part == null || !engine.EngineIgnited || engine.flameout || engine.finalThrust < 0.5f || engine.thrustTransforms == null || engine.thrustTransforms.Count == 0)
						continue;
					Vector3 where = Vector3.zero, along = Vector3.zero;
					int nozzles = 0;
					foreach (Transform exit in engine.thrustTransforms)
					{
						if (exit == null)
							continue;
						where += exit.position;
						along += exit.forward;
						nozzles++;
					}
					if (nozzles == 0)
						continue;
					where /= nozzles;
					along = along.normalized;
					float bright;
					Color tint = TintOf(engine, out bright);
					float power = engine.finalThrust * bright;
					// Engines close together are most probably one cluster: one lamp between
					// them, not one each.
					Group group = null;
					foreach (Group g in groups)
						if ((g.At - where).sqrMagnitude < 6f * 6f)
						{
							group = g;
							break;
						}
					if (group == null)
						groups.Add(new Group { At = where, Along = along, Power = power, Tint = tint,
							Side = Vector3.Dot(where - self.position, self.right) + 0.37f * Vector3.Dot(where - self.position, self.forward) });
					else
					{
						float share = power / (group.Power + power);
						group.At = Vector3.Lerp(group.At, where, share);
						group.Along = Vector3.Slerp(group.Along, along, share);
						group.Tint = Color.Lerp(group.Tint, tint, share);
						group.Power += power;
					}
				}
				// The strongest first; those of about the same power in their order across
				// the vessel, so that they do not swap lamps.
				groups.Sort((a, b) => Mathf.Abs(a.Power - b.Power) > 0.08f * Mathf.Max(a.Power, b.Power) ? b.Power.CompareTo(a.Power) : a.Side.CompareTo(b.Side));
				// Those left without a lamp add their power to the nearest of the ones
				// that have one.
				for (int i = groups.Count - 1; i >= Most; i--)
				{
					Group keep = groups[0];
					for (int j = 1; j < Most; j++)
						if ((groups[j].At - groups[i].At).sqrMagnitude < (keep.At - groups[i].At).sqrMagnitude)
							keep = groups[j];
					keep.Power += groups[i].Power;
					groups.RemoveAt(i);
				}
			}
			float knob = Daylight.EngineLight != null ? (float)Daylight.EngineLight : 1f;
			float jitter = 0.9f + 0.2f * Mathf.PerlinNoise(Time.time * 19f, 0.37f) + 0.06f * Mathf.PerlinNoise(Time.time * 57f, 3.1f);
			Vector3 up = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody.transform.up : Vector3.up;
			string report = "";
			Flames.Clear();
			for (int slot = 0; slot < Most; slot++)
			{
				Group group = slot < groups.Count ? groups[slot] : null;
				float target = group != null ? Mathf.Clamp(0.5f + Mathf.Sqrt(group.Power) / 22f, 0.5f, 3.0f) * knob : 0f;
				float was = shown[slot];
				shown[slot] = Mathf.MoveTowards(shown[slot], target, Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 6f * Mathf.Max(target, shown[slot], 0.5f));
				if (shown[slot] <= 0.01f || group == null)
				{
					// Put out slowly, so that replacing one lamp by another does not flash.
					float left = group == null && shown[slot] > 0.01f && was > 0.0001f ? shown[slot] / was : 0f;
					Fade(lamps[slot], left);
					if (slot < Full)
						for (int i = 0; i < Along + Round; i++)
							Fade(soft[slot * (Along + Round) + i], left);
					continue;
				}
				if (lamps[slot] == null)
					lamps[slot] = Lamp("Natural Light engine flame " + slot, slot == 0);
				float bell = Mathf.Clamp(1.5f + 0.55f * Mathf.Sqrt(group.Power), 3f, 40f);
				float reach = Mathf.Clamp(30f + 9f * Mathf.Sqrt(group.Power), 40f, 600f);
				// Where the exhaust meets the ground, if it does: the lamps off the ground
				// are placed around it.
				float under = float.PositiveInfinity;
				Vector3 floor = Vector3.zero;
				Vector3 normal = -group.Along;
				RaycastHit hit;
				if (Physics.Raycast(group.At - group.Along * 0.5f, group.Along, out hit, reach + 0.5f, 1 << 15))
				{
					under = Mathf.Max(0f, hit.distance - 0.5f);
					floor = hit.point;
					normal = hit.normal;
				}
				Light lamp = lamps[slot];
				lamp.enabled = true;
				lamp.transform.position = group.At + group.Along * Mathf.Min(0.8f + 0.12f * bell, Mathf.Max(0.15f, under - 0.4f));
				lamp.color = group.Tint;
				lamp.range = reach;
				lamp.intensity = shown[slot] * jitter;
				Flames.Add(new Flame { At = lamp.transform.position, Light = group.Tint.linear * (shown[slot] * jitter), Reach = reach });
				report += (report.Length > 0 ? ", " : "") + Mathf.RoundToInt(group.Power) + " kN reaching " + Mathf.RoundToInt(reach) + " m" + (under < reach ? ", the ground " + under.ToString("F0") + " m under it" : "");
				if (slot >= Full)
					continue;
				// Softer lamps for the first two: three around the exhaust, and, near the
				// ground, three around where it meets the ground.
				int at = slot * (Along + Round);
				Vector3 across = Vector3.ProjectOnPlane(up, group.Along);
				if (across.sqrMagnitude < 1e-4f)
					across = Vector3.ProjectOnPlane(Vector3.right, group.Along);
				across.Normalize();
				Vector3 around = Vector3.Cross(group.Along, across);
				float cross = Mathf.Clamp(0.6f + 0.1f * bell, 1f, 5f);
				for (int i = 0; i < Along; i++)
				{
					Light side = soft[at + i];
					if (side == null)
						side = soft[at + i] = Lamp("Natural Light engine flame " + slot + " side " + i, false);
					side.enabled = true;
					float angle = (i * 120f + 15f) * Mathf.Deg2Rad;
					side.transform.position = group.At + group.Along * Mathf.Min(0.35f * bell, Mathf.Max(0.3f, under - 0.5f)) + (across * Mathf.Cos(angle) + around * Mathf.Sin(angle)) * cross;
					side.color = group.Tint;
					side.range = reach;
					side.intensity = shown[slot] * 0.3f * (0.86f + 0.28f * Mathf.PerlinNoise(Time.time * 13f, 7.7f + 3.3f * (at + i)));
				}
				float spread = Mathf.Min(2.2f * bell + 12f, reach);
				float touching = under < spread ? Mathf.Pow(1f - under / spread, 1.5f) : 0f;
				Vector3 heading = Vector3.ProjectOnPlane(up, normal);
				if (heading.sqrMagnitude < 1e-4f)
					heading = Vector3.ProjectOnPlane(Vector3.right, normal);
				heading.Normalize();
				Vector3 sideways = Vector3.Cross(normal, heading);
				float patch = Mathf.Clamp(0.45f * under + 0.3f * bell, 3.5f, 28f);
				Color soot = Color.Lerp(group.Tint, new Color(1f, 0.6f, 0.34f), 0.3f);
				for (int i = 0; i < Round; i++)
				{
					Light patchLamp = soft[at + Along + i];
					if (touching <= 0.003f)
					{ if (patchLamp != null && patchLamp.enabled) patchLamp.enabled = false; continue; }
					if (patchLamp == null)
						patchLamp = soft[at + Along + i] = Lamp("Natural Light engine flame " + slot + " off the ground " + i, false);
					patchLamp.enabled = true;
					float angle = (i * 120f + 40f) * Mathf.Deg2Rad;
					patchLamp.transform.position = floor + (heading * Mathf.Cos(angle) + sideways * Mathf.Sin(angle)) * patch + normal * 0.7f;
					patchLamp.color = soot;
					patchLamp.range = Mathf.Clamp(0.5f * reach, 22f, 100f);
					patchLamp.intensity = shown[slot] * 0.34f * touching * (0.8f + 0.4f * Mathf.PerlinNoise(Time.time * 6.5f, 1.9f + 5.1f * (at + i)));
				}
			}
			Report = report.Length > 0 ? ("Engine light: " + report + ".") : "";
		}
	}
}
