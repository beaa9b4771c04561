using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight
{
	// A lit place reads the world around it: rays spread over the sphere are
	// cast through the colliders, a few each frame, for what is there, whether
	// it is in sun, and its colour.
	//
	// A colour cannot be taken from a collider, only from the renderer it
	// belongs to: its material's texture is drawn down to 8 by 8 and read
	// back once, tinted by the material's colour, and kept; a material
	// without a texture gives its colour; what is neither falls back to a
	// concrete-like grey. Shared by every lamp.
	public static class Surroundings
	{
		public const int Count = 64;
		public const float Reach = 400f;

		struct Ray { public Vector3 Dir; public bool Known, Hit; public float Sun; public Color Colour; }
		static readonly Ray[] rays = new Ray[Count];
		public static string Report = "";

		static int next;
		static bool made;
		static float lastRead;
		static readonly Dictionary<Material, Color> colours = new Dictionary<Material, Color>();
		static readonly Color Concrete = new Color(0.190f, 0.185f, 0.175f);

		// 64 points roughly evenly spread over the sphere (a golden-angle
		// spiral): enough to see a crevice and a plain apart.
		static void Make()
		{
			float ga = Mathf.PI * (3f - Mathf.Sqrt(5f));
			for (int i = 0; i < Count; i++)
			{
				float y = 1f - 2f * (i + 0.5f) / Count;
				float r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
				float t = i * ga;
				rays[i].Dir = new Vector3(r * Mathf.Cos(t), y, r * Mathf.Sin(t));
				rays[i].Known = false;
			}
			made = true;
		}

		public static void Clear()
		{
			made = false;
			Report = "";
		}

		// Cast the next `perFrame` rays: what each struck, in sun or not
		// (how directly it faces the sun, below the horizon counts as not),
		// and its colour.
		public static void Cast(Vector3 from, Vector3 up, Vector3 north, Vector3 toSun, float sunUp, int perFrame, Color ground)
		{
			if (!made) Make();
			Vector3 east = Vector3.Cross(up, north);
			float alone = Mathf.InverseLerp(-0.03f, 0.03f, sunUp);
			for (int k = 0; k < perFrame; k++)
			{
				int i = next;
				next = (next + 1) % Count;
				Vector3 dir = east * rays[i].Dir.x + up * rays[i].Dir.y + north * rays[i].Dir.z;
				if (Physics.Raycast(from, dir, out RaycastHit hit, Reach, 1 << 15, QueryTriggerInteraction.Ignore))
				{
					float sun = Mathf.Max(0f, Vector3.Dot(hit.normal, toSun)) * alone;
					// something between it and the sun puts it in shade, however its face meets the sun
					if (sun > 0.01f && Physics.Raycast(hit.point + hit.normal * 0.3f, toSun, 4000f, 1 | (1 << 15), QueryTriggerInteraction.Ignore)) sun = 0f;
					rays[i].Sun = rays[i].Known && rays[i].Hit ? Mathf.Lerp(rays[i].Sun, sun, 0.6f) : sun;
					rays[i].Colour = ColourOf(hit.collider, ground);
					rays[i].Hit = true;
				}
				else rays[i].Hit = false;
				rays[i].Known = true;
			}
		}

		// The surroundings measured: the share of the sky above that is open
		// within the reach, the share of each side near the horizon (N, E, S,
		// W) that is open, and the share of what lies below that was met. A
		// ray not yet cast counts as open.
		public static void Open(out float above, float[] sides, out float foundBelow)
		{
			float open = 0f, all = 0f, beneath = 0f, under = 0f;
			float[] opened = new float[4], counted = new float[4];
			int met = 0, sunny = 0;
			for (int i = 0; i < Count; i++)
			{
				Ray ray = rays[i];
				bool clear = !ray.Known || !ray.Hit;
				if (ray.Known && ray.Hit) { met++; if (ray.Sun > 0.05f) sunny++; }
				if (ray.Dir.y > 0f) { all += ray.Dir.y; if (clear) open += ray.Dir.y; }
				else { under += -ray.Dir.y; if (!clear) beneath += -ray.Dir.y; }
				if (ray.Dir.y > -0.10f && ray.Dir.y < 0.75f)
				{
					int f = Mathf.Abs(ray.Dir.z) >= Mathf.Abs(ray.Dir.x) ? (ray.Dir.z >= 0f ? 0 : 2) : (ray.Dir.x >= 0f ? 1 : 3);   // N, E, S, W
					counted[f]++;
					if (clear) opened[f]++;
				}
			}
			above = all > 0f ? open / all : 1f;
			foundBelow = under > 0f ? beneath / under : 0f;
			for (int i = 0; i < 4; i++) sides[i] = counted[i] > 0f ? opened[i] / counted[i] : 1f;
			Report = "By rays: " + Mathf.RoundToInt(100f * above) + "% of the sky overhead open, " + met + " of " + Count + " rays meet something within " + Reach.ToString("F0") + " m, " + sunny + " of those in sun.";
		}

		// Add what the surroundings throw back to the light field: each
		// surface met, in its colour, lit by the sun where it is in sun and
		// by the sky, from its direction.
		public static void Bounce(ref UnityEngine.Rendering.SphericalHarmonicsL2 field, Vector3 up, Vector3 north, Color sun, Color sky, float amount)
		{
			if (amount <= 0f) return;   // at zero the surroundings change nothing
			Vector3 east = Vector3.Cross(up, north);
			for (int i = 0; i < Count; i++)
			{
				Ray ray = rays[i];
				if (!ray.Known || !ray.Hit) continue;
				Color received = sun * ray.Sun + sky * 0.6f;
				Color colour = new Color(ray.Colour.r * received.r, ray.Colour.g * received.g, ray.Colour.b * received.b);
				Vector3 dir = east * ray.Dir.x + up * ray.Dir.y + north * ray.Dir.z;
				field.AddDirectionalLight(dir, colour, 0.04375f * amount);
			}
		}

		static Color ColourOf(Collider met, Color ground)
		{
			if (met == null) return Concrete;
			if (met.GetComponent<PQ>() != null) return ground;   // the planet's own ground: its given colour
			Renderer r = met.GetComponent<Renderer>();
			if (r == null) r = met.GetComponentInParent<Renderer>();
			Material m = r != null ? r.sharedMaterial : null;
			if (m == null) return Concrete;
			if (colours.TryGetValue(m, out Color c)) return c;
			if (Time.realtimeSinceStartup - lastRead < 0.25f) return Concrete;   // at most one read every quarter second: until then, concrete
			lastRead = Time.realtimeSinceStartup;
			Color col = Concrete;
			try
			{
				Color colour = m.HasProperty("_Color") ? m.color : Color.white;
				Texture t = m.HasProperty("_MainTex") ? m.mainTexture : null;
				// the texture is drawn down to 8 by 8 and read back, as not every texture is readable
				if (t != null)
				{
					RenderTexture rt = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
					RenderTexture was = RenderTexture.active;
					Graphics.Blit(t, rt);
					RenderTexture.active = rt;
					Texture2D small = new Texture2D(8, 8, TextureFormat.RGBA32, false);
					small.ReadPixels(new Rect(0f, 0f, 8f, 8f), 0, 0); small.Apply();
					RenderTexture.active = was;
					RenderTexture.ReleaseTemporary(rt);
					float red = 0f, green = 0f, blue = 0f;
					Color32[] px = small.GetPixels32();
					foreach (Color32 p in px) { red += p.r; green += p.g; blue += p.b; }
					UnityEngine.Object.Destroy(small);
					float all = px.Length * 255f;
					col = new Color(red / all * colour.r, green / all * colour.g, blue / all * colour.b).linear;
				}
				else col = new Color(colour.r * 0.6f, colour.g * 0.6f, colour.b * 0.6f).linear;
			}
			catch (Exception) { }   // a material that will not read: concrete
			colours[m] = col;
			return col;
		}
	}
}
