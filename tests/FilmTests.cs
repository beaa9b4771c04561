// The film look and the camera's eye, the film look in the editors, the shafts of sunlight and the
// ground crew; and the rules they rest on (the exposure from a picture of known brightness, the
// grade for given settings, the eye's limits, the light eye without a film, a missing bundle).
using System;
using System.Linq;
using System.Reflection;
using Keystone;
using NaturalLight;
using NaturalLight.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace NaturalLight.Tests
{
    public class FilmTests : IDisposable
    {
        public void Dispose()
        {
            Player.Reset();
            SystemInfo.supportsAsyncGPUReadback = true;
            // The shafts' shader is looked for once a run: let the next world look again.
            typeof(SunShafts).GetField("tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        // --- The jobs, through the start's world ---------------------------------------------------

        [Fact]
        public void FilmLookMetersTheViewAndAsksTheFilmForTheGrade()
        {
            Program.Run(new[] { "flight", "deep=false", "sun=30", "frames=30" }, out _, out _);

            Assert.Empty(Player.Errors);
            // The picture is copied after the transparent objects, halved down into the small texture.
            CommandBuffer grab = World.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single(b => b.name == "Natural Light: how bright the view is");
            Assert.StartsWith("Blit CameraTarget -> temporary", grab.Recorded.First(l => l.StartsWith("Blit")));
            Assert.Contains(grab.Recorded, l => l.StartsWith("Blit temporary") && l.EndsWith("-> texture 'Natural Light: the view, small'"));
            // The view (black here) has been read back and weighed, the eye is opening, and the film
            // is asked for the grade with that eye.
            Assert.InRange(FilmLook.Opened, 0.1f, 0.5f);
            Assert.Equal("Natural Light", Film.AskedBy);
            Assert.Equal(FilmLook.Look(Film.Best, FilmLook.Opened, Daylight.Air).ToString(), Film.Asked.ToString());
            Assert.StartsWith("Film look by TUFX: the view 0.00 bright (0% of it not black, its brightest part 0.00); the eye +", FilmLook.Report);
            Assert.Contains(GUILayout.Shown, s => s.Contains(FilmLook.Report));

            // Switched off: nothing more is asked of the film and the readout no longer says it.
            int asks = Film.Asks;
            Kit.Keep("Natural Light", "film", "false");
            Frames(5);
            Assert.Equal(asks, Film.Asks);
            Assert.DoesNotContain("Film look", FilmLook.Report);

            // At the space centre too, the grade asked each frame.
            Program.Run(new[] { "spacecentre", "deep=false", "sun=-10", "frames=20" }, out _, out _);
            Assert.Equal(20, Film.Asks);
            Assert.Contains(GUILayout.Shown, s => s.Contains("Film look by TUFX"));
        }

        [Theory]
        [InlineData("post=tufx", "In the editors the mod is the film look alone (by TUFX): the lights and the eye are for flight and the space centre.")]
        [InlineData("post=none", "In the editors the mod is the film look alone. " + Film.NoneInstalled)]
        public void EditorFilmAsksTheGradeWithoutAnEyeAndSaysSo(string post, string said)
        {
            Program.Run(new[] { "editor", "deep=false", "frames=3", post }, out _, out _);

            Assert.Empty(Player.Errors);
            Assert.Equal(said, Assert.Single(GUILayout.Shown));
            if (Film.Best == null) { Assert.Equal(0, Film.Asks); return; }
            Assert.Equal("Natural Light", Film.AskedBy);
            Assert.Equal(FilmLook.Look(Film.Best, 0f, 0f).ToString(), Film.Asked.ToString());
            Assert.Equal(-0.1f, Film.Asked.exposure, 4);
        }

        [Fact]
        public void SunShaftsDrawOnTheMainCameraWithTheSunInView()
        {
            Program.Run(new[] { "flight", "deep=false", "sun=30", "frames=30" }, out _, out _);

            Assert.Empty(Player.Errors);
            Assert.Matches(@"^Shafts of sunlight [1-9]\d*%\.$", SunShafts.Report);
            Assert.Contains(GUILayout.Shown, s => s.Contains(SunShafts.Report));
            CommandBuffer shafts = World.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single(b => b.name == "Natural Light: shafts of sunlight");
            Assert.Equal(4, shafts.Recorded.Count(l => l.StartsWith("DrawMesh 'Natural Light sheet'")));
            Assert.Equal("SetRenderTarget CameraTarget", shafts.Recorded[shafts.Recorded.Count - 2]);
            Assert.True((World.Near.depthTextureMode & DepthTextureMode.Depth) != 0);
            // The half and quarter size pictures are kept from frame to frame.
            var bright = typeof(SunShafts).GetField("bright", BindingFlags.NonPublic | BindingFlags.Instance);
            SunShafts on = UnityEngine.Object.FindObjectsOfType<SunShafts>().Single();
            object was = bright.GetValue(on);
            Frames(2);
            Assert.Same(was, bright.GetValue(on));

            // Switched off: the buffer comes off the camera at once, with the depth it asked for.
            Kit.Keep("Natural Light", "shafts", "false");
            Frames(1);
            Assert.Equal("", SunShafts.Report);
            Assert.DoesNotContain(World.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha), b => b.name == "Natural Light: shafts of sunlight");
            Assert.True((World.Near.depthTextureMode & DepthTextureMode.Depth) == 0);
        }

        [Fact]
        public void GroundCrewTakeTheRocketsShadowAndAreGivenBack()
        {
            Program.Run(new[] { "editor", "deep=false", "frames=5" }, out _, out _);

            Assert.Empty(Player.Errors);
            // Three crewmen of two renderers, and a 6 m truck split into its body and its driver.
            Assert.Equal("The ground crew and their trucks (5 of them, in 8 pieces) take the light of the floor they are on, and the rocket's shadow.", GroundCrew.Report);
            // Valentina steps into the rocket's shadow (the sun lies along (-0.3, 1, -0.4)): dimmed as
            // far as the receiver's darkness (0.55) + 0.1 says, 0.35 of her 0.9 (written in steps of 0.012).
            Transform valentina = UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "Ground crew (Valentina)");
            valentina.position = new Vector3(1.62f, 0f, 2.16f);
            Frames(60);
            Renderer body = valentina.GetComponentsInChildren<Renderer>(true).First();
            var block = new MaterialPropertyBlock();
            body.GetPropertyBlock(block, 0);
            Assert.InRange(block.GetColor("_Color").r, 0.9f * 0.35f, 0.9f * 0.362f);
            // The floor's own block is given back whole after its plain drawing.
            Renderer floor = UnityEngine.Object.FindObjectsOfType<Renderer>().Single(r => r.name == "VAB floor");
            var own = new MaterialPropertyBlock();
            own.SetTexture("_MainTex", new Texture2D(1, 1, TextureFormat.RGBA32, false, true));
            floor.SetPropertyBlock(own);
            Frames(130);
            floor.GetPropertyBlock(block);
            Assert.NotNull(block.GetTexture("_MainTex"));

            Kit.Keep("Natural Light", "crew", "false");
            Frames(1);
            body.GetPropertyBlock(block, 0);
            Assert.True(block.isEmpty);
            Assert.Equal("", GroundCrew.Report);
        }

        // --- The rules they rest on ---------------------------------------------------------------

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheEyeOpensByTheStopsTheViewIsShortOfTheMiddle(bool asyncReadback)
        {
            // A view of 0.0658 is two stops short of 0.26: the eye opens 0.6 of that, 1.19 stops,
            // whether it is read back at once or through Keystone's Readback in two halves.
            Program.Run(new[] { "flight", "deep=false", "sun=30", "frames=2", "eyeopens=3" }, out _, out _);
            SystemInfo.supportsAsyncGPUReadback = asyncReadback;
            float view = Picture(74);
            Frames(40);

            Assert.Empty(Player.Errors);
            Assert.Equal(0.6f * Mathf.Log(0.26f / view, 2f), FilmLook.Opened, 0.003f);   // the small texture keeps halves
            Assert.Equal(FilmLook.Opened - 0.1f, Film.Asked.exposure, 4);
            Assert.Equal("Film look by TUFX: the view 0.28 bright (100% of it not black, its brightest part 0.28); the eye +1.2 stops.", FilmLook.Report);
        }

        [Fact]
        public void AnUnsetEyeMetersTheViewAsFullyOn()
        {
            Program.Run(new[] { "flight", "deep=false", "sun=30", "frames=2" }, out _, out _);
            Keystone.Slider eye = Daylight.Eye;
            Daylight.Eye = null;
            try
            {
                Picture(74);
                Frames(40);
                Assert.StartsWith("Film look by TUFX: the view 0.28 bright", FilmLook.Report);
            }
            finally { Daylight.Eye = eye; }
        }

        [Fact]
        public void TheEyeOpensNoFurtherThanItsMostAndClosesOnlyAfterALastingLight()
        {
            // In the dark it opens at eyeopens to eyemost (times the eye, 0.5 here).
            Program.Run(new[] { "flight", "deep=false", "sun=30", "frames=60", "eyemost=3", "eyeopens=3", "eyecloses=1", "eye=0.5" }, out _, out _);
            Assert.Equal(1.5f, FilmLook.Opened, 3);
            Color starsWere = GalaxyCubeControl.Instance.maxGalaxyColor;

            // A bright view: held for 0.6 s, then closing at a stop a second, the stars dimmed.
            Picture(255);
            Frames(25);
            Assert.Equal(1.5f, FilmLook.Opened, 3);
            Frames(25);
            Assert.InRange(FilmLook.Opened, 1.05f, 1.4f);
            Frames(60);
            Assert.Equal(0f, FilmLook.Opened, 3);
            // Fully on at 0.5, the stars go half way towards (0.14/1)^0.9 of themselves.
            Assert.Equal(starsWere.r * Mathf.Lerp(1f, Mathf.Pow(0.14f, 0.9f), 0.5f), GalaxyCubeControl.Instance.maxGalaxyColor.r, 3);
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void TheGradeFollowsTheSettingsTheEyeAndTheFilm()
        {
            Program.Run(new[] { "editor", "deep=false", "frames=0", "punch=2", "glow=0.5", "creases=0", "marks=2", "grain=2" }, out _, out _);
            IFilm wide = Film.Best;

            Grade g = FilmLook.Look(wide, 2f, 1f);
            Assert.Equal(1.9f, g.exposure, 4);                      // the eye, less 0.1 on a wide film
            Assert.Equal(0.38f, g.contrast, 4);
            Assert.Equal(0.03f + 0.12f, g.colour, 4);              // colour added above punch 1
            Assert.Equal(0.425f, g.glow, 4);
            Assert.Equal(Mathf.Pow(2f, -1.9f), g.glowFrom, 4);      // the glow follows the exposure
            Assert.Equal(0f, g.nooks);
            Assert.Equal(0.84f, g.corners, 4);
            Assert.Equal(0.6f, g.fringe, 4);
            Assert.Equal(0.12f, g.grain, 4);                        // half way from 0.8 to 3.2 stops, grain 2
            Assert.Equal(new Color(1.01f, 1f, 0.988f), g.bright);   // full air

            // Without HDR the exposure is the eye's alone; below 0.8 stops no grain.
            Program.Run(new[] { "editor", "deep=false", "frames=0", "post=ldr" }, out _, out _);
            g = FilmLook.Look(Film.Best, 0.5f, 0f);
            Assert.Equal(0.5f, g.exposure, 4);
            Assert.Equal(0f, g.grain);
            Assert.Equal(0.62f, g.nooks, 4);
        }

        [Fact]
        public void WithoutAFilmTheLightItselfOpensForTheCloudsLoss()
        {
            Program.Run(new[] { "flight", "deep=false", "sun=30", "frames=60", "post=none", "low=1" }, out _, out _);

            Assert.Empty(Player.Errors);
            Assert.Equal(0, Film.Asks);
            // 0.5 stops lost to the weather: the light opens 0.6 of that, 0.3, and says why there is no film.
            Assert.Equal("Film look: " + Film.NoneInstalled + " The eye in the light: the view 0.00 bright (0.00 before the eye), 0.5 stops lost to the weather; the light +0.3 stops.", FilmLook.Report);
            Assert.Equal(0.6f * Daylight.Clouded, FilmLook.InLight, 3);
            Assert.Equal(FilmLook.InLight, Shader.GetGlobalFloat("_NaturalLightDayEye"));
        }

        [Fact]
        public void MissingShaftsBundleIsSaidOnTheReadout()
        {
            Program.Run(new[] { "flight", "deep=false", "sun=30", "frames=0" }, out _, out _);
            KSPUtil.ApplicationRootPath = System.IO.Path.GetTempPath() + "no game here/";
            typeof(SunShafts).GetField("tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Frames(3);

            Assert.Equal("No shafts of sunlight: there is no shader for shafts of sunlight on Direct3D11 yet.", SunShafts.Report);
            Assert.Contains(GUILayout.Shown, s => s.Contains(SunShafts.Report));
            Assert.DoesNotContain(World.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha), b => b.name == "Natural Light: shafts of sunlight");
        }

        // --- Helpers ---------------------------------------------------------------------------------

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Player.Frame();
        }

        /// <summary>
        /// The view the camera's buffer would leave in the film look's small texture: grey, of this
        /// level (gamma-encoded, as the picture holds it); its brightness in linear terms comes
        /// back. The stand-in records command buffers without running them, so it stays there.
        /// </summary>
        static float Picture(byte level)
        {
            FilmLook look = UnityEngine.Object.FindObjectsOfType<FilmLook>().Single();
            var small = (RenderTexture)typeof(FilmLook).GetField("small", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(look);
            Texture2D grey = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
            grey.SetPixels32(new[] { new Color32(level, level, level, 255) });
            Graphics.Blit(grey, small);
            return Mathf.Pow(level / 255f, 2.2f);
        }
    }
}
