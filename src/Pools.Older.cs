using System;
using System.Collections.Generic;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace NaturalLight
{
	// The pools of light laid on the ground around a lit place: their shared
	// pictures, and the meshes that carry them over the ground.
	static class Pools
	{
		public static float Lift = 0.35f;	// the sheets ride just above the ground's collider, against z-fighting

		public static float Ramp(float a, float b, float x)
		{
			float t = Mathf.Clamp01((x - a) / (b - a));
			return t * t * (3f - 2f * t);
		}

		public static Shader Additive()
		{
			return Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive")
				?? Shader.Find("KSP/Particles/Additive");
		}

		static Material round, spill;

		// The round pool, drawn once, shared: a soft fall from the centre,
		// faded out between 0.72 of the radius and the edge.
		public static Material Round()
		{
			if (round != null) return round;
			Shader add = Additive();
			if (add == null) return null;
			Texture2D image = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "Natural Light pool" };
			Color32[] px = new Color32[128 * 128];
			for (int y = 0; y < 128; y++)
				for (int x = 0; x < 128; x++)
				{
					float u = (x + 0.5f) / 128f * 2f - 1f, v = (y + 0.5f) / 128f * 2f - 1f;
					float d = Mathf.Sqrt(u * u + v * v);
					float cauchy = 1f / Mathf.Pow(1f + (d / 0.16f) * (d / 0.16f), 1.5f);
					float gauss = Mathf.Exp(-(d / 0.5f) * (d / 0.5f));
					float a = (0.55f * cauchy + 0.45f * gauss) * (1f - Ramp(0.72f, 1f, d));
					byte b = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(a));
					px[x + y * 128] = new Color32(b, b, b, 255);
				}
			image.SetPixels32(px);
			image.Apply(true, true);
			round = new Material(add) { mainTexture = image };
			round.name = "Natural Light pool";
			return round;
		}

		// The craft's pool, drawn once, shared: bright through the middle of
		// its length, feathered at both ends, and falling off over its height.
		public static Material Spill()
		{
			if (spill != null) return spill;
			Shader add = Additive();
			if (add == null) return null;
			Texture2D image = new Texture2D(64, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "Natural Light spill" };
			Color32[] px = new Color32[64 * 128];
			for (int y = 0; y < 128; y++)
			{
				float down = (y + 0.5f) / 128f;   // v, over the height of the picture
				for (int x = 0; x < 64; x++)
				{
					float u = (x + 0.5f) / 64f;   // up the length
					float lat = Ramp(0f, 0.30f, u) * (1f - Ramp(0.70f, 1f, u));   // feathered over 0.30 of the length at each end
					float height = Ramp(0f, 0.06f, down) * Mathf.Exp(-2.6f * down) * (1f - Ramp(0.65f, 1f, down));   // e-fold over 38% of the height, zero at both ends
					byte b = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(lat * height));
					px[x + y * 64] = new Color32(b, b, b, 255);
				}
			}
			image.SetPixels32(px);
			image.Apply(true, true);
			spill = new Material(add) { mainTexture = image };
			spill.name = "Natural Light spill";
			return spill;
		}

		// Lay a grid of `cells` by `cells` over the four corners, each point
		// dropped onto the ground beneath it and lifted by Lift, its alpha
		// fading where the ground rises above or falls below `level`. A NaN
		// level is taken from the highest ground around the centre; with no
		// ground there, nothing is laid.
		public static void Lay(Vector3 nw, Vector3 ne, Vector3 se, Vector3 sw, Vector3 up, int cells, Matrix4x4 toLocal, float level, List<Vector3> corners, List<Vector2> uvs, List<Color> colours, List<int> triangles, float strength = 1f)
		{
			int i0 = corners.Count, g = cells + 1;
			Vector3[] p = new Vector3[g * g];
			float[] h = new float[g * g];
			bool[] hit = new bool[g * g];
			for (int iy = 0; iy < g; iy++)
				for (int ix = 0; ix < g; ix++)
				{
					float u = (float)ix / cells, v = (float)iy / cells;
					Vector3 x = Vector3.Lerp(Vector3.Lerp(nw, ne, u), Vector3.Lerp(sw, se, u), v);
					p[ix + iy * g] = x;
					if (Physics.Raycast(x + up * 6f, -up, out RaycastHit ground, 30f, 1 << 15, QueryTriggerInteraction.Ignore)) { h[ix + iy * g] = Vector3.Dot(ground.point, up); hit[ix + iy * g] = true; }
				}
			if (float.IsNaN(level))
			{
				int c = cells / 2;
				for (int iy = c - 1; iy <= c + 1; iy++)
					for (int ix = c - 1; ix <= c + 1; ix++)
						if (ix >= 0 && iy >= 0 && ix < g && iy < g && !(ix == c && iy == c) && hit[ix + iy * g])
							level = float.IsNaN(level) ? h[ix + iy * g] : Mathf.Max(level, h[ix + iy * g]);   // the top of the ground around the centre, not the bottom
				if (float.IsNaN(level)) return;
			}
			for (int iy = 0; iy < g; iy++)
				for (int ix = 0; ix < g; ix++)
				{
					int a = ix + iy * g;
					Vector3 q = p[a];
					float k = 0f;
					if (hit[a])
					{
						float rise = h[a] - level;
						k = rise > 0f ? Mathf.Clamp01(1f - (rise - 0.6f) / 0.8f) : Mathf.Clamp01(1f - (-rise - 3f) / 2f);
						q = q + up * (h[a] - Vector3.Dot(q, up));   // snapped to the ground under it
					}
					corners.Add(toLocal.MultiplyPoint3x4(q + up * Lift));
					uvs.Add(new Vector2((float)ix / cells, (float)iy / cells));
					colours.Add(new Color(1f, 1f, 1f, Mathf.Clamp01(k * strength)));
				}
			for (int iy = 0; iy < cells; iy++)
				for (int ix = 0; ix < cells; ix++)
				{
					int a = i0 + iy * g + ix;
					triangles.Add(a); triangles.Add(a + g); triangles.Add(a + 1); triangles.Add(a + 1); triangles.Add(a + g); triangles.Add(a + g + 1);
					triangles.Add(a); triangles.Add(a + 1); triangles.Add(a + g); triangles.Add(a + 1); triangles.Add(a + g + 1); triangles.Add(a + g);   // both windings, so the sheet shows from either side whatever the shader culls
				}
		}

		// Lay the corners into one mesh, vertex colours and UVs on, bounds
		// true, 32-bit only if what is laid needs them.
		public static Mesh Make(string name, List<Vector3> corners, List<Vector2> uvs, List<Color> colours, List<int> triangles)
		{
			Mesh m = new Mesh { name = name };
			if (corners.Count > 65000) m.indexFormat = Rendering.IndexFormat.UInt32;
			m.SetVertices(corners);
			m.SetUVs(0, uvs);
			m.SetColors(colours);
			m.SetTriangles(triangles, 0);
			m.RecalculateBounds();
			return m;
		}

		// Show one mesh, under one transform, shared, no shadow, on layer 15.
		public static MeshRenderer Show(string name, Transform under, Mesh mesh, Material material)
		{
			GameObject go = new GameObject(name) { layer = 15 };
			go.transform.SetParent(under, false);
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = material;
			mr.shadowCastingMode = Rendering.ShadowCastingMode.Off;
			mr.receiveShadows = false;
			mr.lightProbeUsage = Rendering.LightProbeUsage.Off;
			mr.reflectionProbeUsage = Rendering.ReflectionProbeUsage.Off;
			return mr;
		}
	}
}
