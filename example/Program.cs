// The start: a console program that does the game's part. It reads the scene, the sun's height,
// the weather, the film and the Natural Light settings from the command line, makes the world
// (World.cs), starts the plug-in for the scene, runs the frames and prints what a player would see.
//
//   dotnet run --project example -- flight sun=-4 frames=300 fog=0.4 post=none view=iva floods=false eye=0.5
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Keystone;
using UnityEngine;

namespace NaturalLight.Example
{
    public static class Program
    {
        static readonly string[] WeatherKeys = { "fog", "rain", "snow", "dust", "low", "middle", "high", "seeing" };

        public static int Main(string[] args)
        {
            Run(args, out float sun, out int frames);

            Print("The Natural Light panel", GUILayout.Shown);
            Print("Keystone's log", Kit.Lines);
            Print("Add-ons started (" + HighLogic.LoadedScene + ", sun " + sun.ToString("F1", CultureInfo.InvariantCulture) + "°, " + frames + " frames)",
                AddonLoader.Started.Select(n => n + (World.AddonsAlive().Contains(n) ? "" : " (gone)")));
            Print("Each part's report", World.Reports().Where(r => r.Value.Length > 0).Select(r => r.Key + ": " + r.Value));
            Print("What the plug-in made", World.Made());
            Print("The plug-in's lights", World.Lights());
            Print("The ambient light each camera drew with", World.Seen.Select(s =>
            {
                Color[] ud = World.UpDown(s.Value.Probe);
                return s.Key + ": " + s.Value.Mode + (s.Value.Mode == UnityEngine.Rendering.AmbientMode.Custom
                    ? ", up " + Show(ud[0]) + ", down " + Show(ud[1]) : "");
            }));
            Print("The sky", new[] { "Galaxy cube colour: " + World.CubeColour(),
                "Deep sky drawn over " + Graphics.Drawn.Count(d => d.camera == World.GalaxyCamera) + " faces for GalaxyCamera this frame" });
            Print("The grade asked of the film", new[] { Film.AskedBy == null ? "none asked" : Film.AskedBy + " (" + Film.Asks + " times): " + Film.Asked });
            Print("Errors", Player.Errors.Select(e => e.GetType().Name + ": " + e.Message + " " + Where(e)));
            return Player.Errors.Count == 0 ? 0 : 1;
        }

        /// <summary>
        /// Does the game's part for the command line's words, from a fresh world: the settings
        /// and the weather given to Keystone, the film offered, the plug-in started for the scene
        /// and the frames run. The tests start the plug-in through this too.
        /// </summary>
        public static void Run(string[] args, out float sun, out int frames)
        {
            Player.Reset();
            Kit.Reset();
            string scene = "flight";
            sun = -4f;
            float mun = float.NaN;
            frames = 300;
            string post = "tufx", view = "flight";
            Dictionary<string, float> weather = new Dictionary<string, float>();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (eq < 0) { scene = arg; continue; }
                string key = arg.Substring(0, eq).Trim().ToLowerInvariant(), value = arg.Substring(eq + 1).Trim();
                if (key == "sun") sun = Number(value);
                else if (key == "frames") frames = (int)Number(value);
                else if (key == "post") post = value.ToLowerInvariant();
                else if (key == "view") view = value.ToLowerInvariant();
                else if (key == "mun") mun = Number(value);
                else if (WeatherKeys.Contains(key)) weather[key] = Number(value);
                else Kit.Keep("Natural Light", key, value);
            }

            if (weather.Count > 0) Weather.Set(Here(weather), Shade(weather));
            Film.Offer(post == "none" ? null : new Post(post == "ldr" ? "TUFX" : post.ToUpperInvariant(), post != "ldr"), null);

            World.Start(scene, sun);
            World.PutMun(mun);
            if (view == "iva" && World.Inside != null)
            {
                World.Inside.enabled = true;
                CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.IVA;
            }
            for (int i = 0; i < frames; i++) Player.Frame();
        }

        static float Number(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static float Get(Dictionary<string, float> w, string key)
        {
            return w.TryGetValue(key, out float v) ? Mathf.Clamp01(v) : 0f;
        }

        /// <summary>The weather at the place from the keys: cloud layers, fog, rain, snow, dust and the seeing.</summary>
        static WeatherHere Here(Dictionary<string, float> w)
        {
            float fog = Get(w, "fog"), rain = Get(w, "rain"), snow = Get(w, "snow"), dust = Get(w, "dust");
            float low = Get(w, "low");
            float seeing = w.TryGetValue("seeing", out float s) ? s
                : 40000f * Mathf.Pow(200f / 40000f, fog) * (1f - 0.85f * rain) * (1f - 0.9f * snow) * (1f - 0.9f * dust);
            return new WeatherHere
            {
                Low = new CloudLayer { Cover = low, Base = 600f, Top = 1800f, Kind = low > 0.6f ? CloudKind.Thick : CloudKind.Shallow },
                Middle = new CloudLayer { Cover = Get(w, "middle"), Base = 3000f, Top = 5000f, Kind = CloudKind.Thick },
                High = new CloudLayer { Cover = Get(w, "high"), Base = 8000f, Top = 9000f, Kind = CloudKind.Cirrus },
                Fog = fog,
                FogDeep = fog > 0f ? 30f + 170f * fog : 0f,
                Rain = Mathf.Max(rain, snow),
                Snow = snow,
                Dust = dust,
                Seeing = Mathf.Max(30f, seeing),
            };
        }

        /// <summary>How the clouds and the murk shade the sun and the sky.</summary>
        static WeatherShade Shade(Dictionary<string, float> w)
        {
            float low = Get(w, "low"), middle = Get(w, "middle"), high = Get(w, "high");
            float murk = Mathf.Max(Get(w, "fog"), Mathf.Max(Get(w, "dust"), Get(w, "rain")));
            return new WeatherShade
            {
                Sun = (1f - 0.9f * low) * (1f - 0.7f * middle) * (1f - 0.3f * high) * (1f - 0.6f * murk),
                Sky = 1f + 0.6f * Mathf.Max(low, middle) - 0.3f * murk,
                Grey = Mathf.Max(Mathf.Max(low, middle), Mathf.Max(0.5f * high, murk)),
            };
        }

        /// <summary>The game's post-processing back end as Keystone would find it.</summary>
        sealed class Post : IFilm
        {
            public Post(string name, bool wide) { Name = name; Wide = wide; }

            public bool Wide { get; }

            public string Name { get; }
        }

        static string Show(Color c)
        {
            return "(" + c.r.ToString("F3", CultureInfo.InvariantCulture) + ", " + c.g.ToString("F3", CultureInfo.InvariantCulture)
                + ", " + c.b.ToString("F3", CultureInfo.InvariantCulture) + ")";
        }

        static string Where(Exception e)
        {
            string trace = e.StackTrace ?? "";
            string first = trace.Split('\n').FirstOrDefault(l => l.Contains(" in ")) ?? trace.Split('\n').FirstOrDefault() ?? "";
            return first.Trim();
        }

        static void Print(string title, IEnumerable<string> lines)
        {
            Console.WriteLine();
            Console.WriteLine("== " + title + " ==");
            bool any = false;
            foreach (string line in lines)
            {
                Console.WriteLine("  " + line.Replace("\n", "\n  "));
                any = true;
            }
            if (!any) Console.WriteLine("  (none)");
        }
    }
}
