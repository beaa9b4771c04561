// Nav lights, engine light, smoke, lamps' beams, the weather's veil and visors in flight, and the
// rules they rest on: which craft count as winged, a flame's colour by propellant, the murk from
// the weather, the veil's numbers from a given weather.
using System;
using System.Reflection;
using Keystone;
using NaturalLight;
using UnityEngine;
using Xunit;

namespace NaturalLight.Tests
{
    public class FlightLightsTests : IDisposable
    {
        public void Dispose()
        {
            Player.Reset();
            Weather.Clear();
            FlightGlobals.currentMainBody = null;
        }

        /// <summary>Calls a method of the plug-in's own by name (private ones too); 'on' is an object or a type.</summary>
        static object Run(object on, string name, params object[] args)
        {
            Type t = on as Type ?? on.GetType();
            MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            return m.Invoke(on is Type ? null : on, args);
        }

        static T Field<T>(object on, string name)
        {
            return (T)on.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(on);
        }

        /// <summary>A part at x along the craft's span, its model a shown box of that size; with a wing module of that lift unless kind is "".</summary>
        static Part Piece(Vessel v, float x, Vector3 size, string kind, float lift)
        {
            GameObject go = new GameObject("part");
            go.transform.SetParent(v.transform, false);
            go.transform.localPosition = new Vector3(x, 0f, 0f);
            Part p = go.AddComponent<Part>();
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            Mesh box = new Mesh { vertices = new[] { -size / 2f, size / 2f } };
            box.RecalculateBounds();
            model.AddComponent<MeshFilter>().sharedMesh = box;
            model.AddComponent<MeshRenderer>();
            if (kind == "fixed") go.AddComponent<ModuleLiftingSurface>().deflectionLiftCoeff = lift;
            if (kind == "control") go.AddComponent<ModuleControlSurface>().deflectionLiftCoeff = lift;
            v.parts.Add(p);
            return p;
        }

        [Theory]
        [InlineData("fixed", 1.0f, 3f, 5f, true)]      // a wing each side, tips 5.5 m out: winged
        [InlineData("control", 1.0f, 3f, 5f, false)]   // control surfaces only: no wings
        [InlineData("fixed", 0.7f, 3f, 5f, false)]     // too little lift between them
        [InlineData("fixed", 1.0f, 1f, 1f, false)]     // a span of 3 m: too short
        public void WingedCraftHaveFixedLiftingWingsBothSides(string kind, float lift, float away, float wide, bool winged)
        {
            Vessel v = new GameObject("craft").AddComponent<Vessel>();
            Piece(v, 0f, new Vector3(1f, 1f, 4f), "", 0f);
            Piece(v, -away, new Vector3(wide, 0.2f, 1f), kind, lift);
            Piece(v, away, new Vector3(wide, 0.2f, 1f), kind, lift);
            NavLights nav = new GameObject("nav").AddComponent<NavLights>();
            Assert.Equal(winged, Run(nav, "Make", v) != null);
        }

        [Theory]
        [InlineData("SolidFuel", 1f, 0.84f, 0.58f, 1.25f)]
        [InlineData("XenonGas", 0.45f, 0.80f, 1f, 0.5f)]
        [InlineData("MonoPropellant", 1f, 0.92f, 0.78f, 0.6f)]
        [InlineData("LiquidFuel IntakeAir", 1f, 0.62f, 0.32f, 0.45f)]
        [InlineData("LiquidFuel", 1f, 0.50f, 0.25f, 0.7f)]
        [InlineData("LiquidFuel Oxidizer", 1f, 0.70f, 0.40f, 1f)]
        public void FlameColourAndStrengthByPropellant(string burns, float r, float g, float b, float bright)
        {
            ModuleEngines engine = new GameObject("engine").AddComponent<ModuleEngines>();
            foreach (string name in burns.Split(' ')) engine.propellants.Add(new Propellant { name = name });
            object[] args = { engine, 0f };
            Color tint = (Color)Run(typeof(EngineLamps), "TintOf", args);
            Assert.Equal(new Color(r, g, b), tint);
            Assert.Equal(bright, (float)args[1], 3);
        }

        static CelestialBody Airy()
        {
            CelestialBody body = new GameObject("Kerbin").AddComponent<CelestialBody>();
            body.atmosphere = true;
            body.transform.position = new Vector3(0f, -600000f, 0f);
            FlightGlobals.currentMainBody = body;
            return body;
        }

        [Theory]
        [InlineData(260f, 0f, 0f, 0.75f)]          // by the seeing
        [InlineData(100000f, 0f, 0f, 0.01f)]       // clean air: the least there is
        [InlineData(100000f, 1f, 0.5f, 0.9f)]      // rain with snow
        [InlineData(100000f, 0.6f, 0f, 0.3f)]      // rain alone
        public void MurkFromTheWeather(float seeing, float rain, float snow, float murk)
        {
            Airy();
            Weather.Set(new WeatherHere { Seeing = seeing, Rain = rain, Snow = snow }, WeatherShade.Clear);
            CraftBeams beams = new GameObject("beams").AddComponent<CraftBeams>();
            Assert.Equal(murk, (float)Run(beams, "Murk", Vector3.zero), 4);
        }

        [Fact]
        public void MurkWithoutWeatherIsTheLeastAndIsAskedOnceASecond()
        {
            Airy();
            CraftBeams beams = new GameObject("beams").AddComponent<CraftBeams>();
            Assert.Equal(0.01f, (float)Run(beams, "Murk", Vector3.zero));
            Weather.Set(new WeatherHere { Seeing = 260f }, WeatherShade.Clear);
            Assert.Equal(0.01f, (float)Run(beams, "Murk", Vector3.zero));
            for (int i = 0; i < 51; i++) Player.Frame();
            Assert.Equal(0.75f, (float)Run(beams, "Murk", Vector3.zero), 4);
        }

        [Theory]
        [InlineData("fog", 100f, 12f, true)]       // fog 100 m deep
        [InlineData("shallow", 300f, 75f, true)]   // shallow low cloud, its top 300 m
        [InlineData("thick", 200f, 100f, true)]    // thick low cloud, at least 200 m
        [InlineData("rain", 800f, 200f, false)]    // rain under a cloud base at 800 m
        [InlineData("clear", 1500f, 150f, true)]   // none of those
        public void VeilsTopAndSoftnessFromTheWeather(string kind, float top, float soft, bool lidLit)
        {
            CelestialBody body = Airy();
            WeatherHere w = new WeatherHere { Seeing = 5000f };
            if (kind == "fog") { w.Fog = 0.5f; w.FogDeep = 100f; }
            if (kind == "shallow") w.Low = new CloudLayer { Cover = 0.5f, Top = 300f, Kind = CloudKind.Shallow };
            if (kind == "thick") w.Low = new CloudLayer { Cover = 0.5f, Top = 100f, Kind = CloudKind.Thick };
            if (kind == "rain") { w.Rain = 0.5f; w.Low = new CloudLayer { Cover = 0.3f, Base = 800f, Kind = CloudKind.Stratus }; }
            Weather.Set(w, WeatherShade.Clear);
            WeatherVeil veil = new GameObject("veil").AddComponent<WeatherVeil>();
            Run(veil, "Look", body, new Vector3(0f, 10f, 0f));
            Assert.Equal(top, Field<float>(veil, "top"), 2);
            Assert.Equal(soft, Field<float>(veil, "soft"), 2);
            Assert.Equal(lidLit, Field<bool>(veil, "lidLit"));
        }

        [Fact]
        public void VeilsHazeOvercastSnowAndDustFromTheWeather()
        {
            CelestialBody body = Airy();
            body.ocean = true;
            body.pqsController = body.gameObject.AddComponent<PQS>();
            body.pqsController.height = (lat, lon) => -200.0;
            WeatherVeil veil = new GameObject("veil").AddComponent<WeatherVeil>();
            Vector3 eye = new Vector3(0f, 10f, 0f);
            // No weather: no haze.
            Run(veil, "Look", body, eye);
            Assert.Equal(0f, Field<float>(veil, "sigma"));

            Weather.Set(new WeatherHere
            {
                Seeing = 1000f, Rain = 0.5f, Snow = 1.5f, Dust = 0.4f,
                Middle = new CloudLayer { Cover = 0.6f, Top = 5000f, Kind = CloudKind.Stratus },
                High = new CloudLayer { Cover = 1f, Top = 9000f, Kind = CloudKind.Cirrus },
            }, WeatherShade.Clear);
            Run(veil, "Look", body, eye);
            Assert.Equal(3.912f / 1000f - 0.0001304f, Field<float>(veil, "sigma"), 6);
            // Middle cover 0.6 leaves 0.4 open, full cirrus 0.65.
            Assert.Equal(0.74f, Field<float>(veil, "coverOver"), 4);
            Assert.Equal(1f, Field<float>(veil, "snow"));
            Assert.Equal(0.4f, Field<float>(veil, "dust"));
            // The sea floor under the sea is the sea: the haze stands 1500 m over it.
            Assert.Equal(0f, Field<float>(veil, "floor"));
            Assert.Equal(1500f, Field<float>(veil, "top"));
        }
    }
}
