using System;
using System.IO;
using UnityEngine;

namespace NaturalLight
{
	// Where a Shader comes from: a shader bundle in the plugin folder, chosen
	// by what this graphics device is.
	static class OwnShader
	{
		// GameData/NaturalLight/PluginData/
		public static string Folder
		{
			get { return KSPUtil.ApplicationRootPath + "GameData/NaturalLight/PluginData/"; }
		}

		// Load the shader named `name`, to draw the kind of look named `what`:
		// from the bundle `file` on an OpenGL Core device, otherwise from the
		// platform's light bundle. Returns null and says why in `why` when the
		// bundle is missing, does not load, or holds no shader of that name
		// that this graphics device can run.
		public static Shader Load(string file, string name, string what, out string why)
		{
			why = "";
			try
			{
				bool glCore = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
				string bundle = glCore
					? file
					: "light-" + (Application.platform == RuntimePlatform.WindowsPlayer ? "windows" : Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "mac") + ".bundle";
				string path = Folder + bundle;
				if (!File.Exists(path))
				{
					why = glCore
						? "the shader for " + what + " (GameData/NaturalLight/PluginData/" + file + ") is missing"
						: "there is no shader for " + what + " on " + SystemInfo.graphicsDeviceType + " yet";
					return null;
				}
				AssetBundle loaded = AssetBundle.LoadFromFile(path);
				if (loaded == null) { why = "the shader for " + what + " did not load"; return null; }
				Shader[] all = loaded.LoadAllAssets<Shader>();
				loaded.Unload(false);
				foreach (Shader s in all) if (s != null && s.name == name && s.isSupported) return s;
				why = "this graphics card cannot run the shader for " + what;
			}
			catch (Exception ex) { why = "the shader for " + what + " did not load (" + ex.Message + ")"; }
			return null;
		}

		// One triangle that covers the whole view, to draw on.
		public static Mesh Sheet()
		{
			Mesh m = new Mesh { name = "Natural Light sheet" };
			m.vertices = new Vector3[] { new Vector3(-1f, -1f, 0f), new Vector3(3f, -1f, 0f), new Vector3(-1f, 3f, 0f) };
			m.triangles = new int[] { 0, 1, 2 };
			return m;
		}
	}
}
