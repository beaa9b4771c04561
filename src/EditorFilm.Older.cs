/*
 * Runs in every editor scene and, each frame after updates, decides whether the film look applies
 * there, asks Film for it with the eye and air settings at zero, and keeps a status sentence for
 * the shared Daylight page. The page's panel slot is shared: this component fills it only when
 * empty and empties it on destroy only if it still shows this instance's readout.
 */
using System;
using Keystone;
using UnityEngine;

namespace NaturalLight
{
    [KSPAddon(KSPAddon.Startup.EditorAny, once: false)]
    public sealed class EditorFilm : MonoBehaviour
    {
        private string said = "";

        private void Awake()
        {
            Daylight.Setup();
        }

        private void OnDestroy()
        {
            // Delegate equality matches both target and method, so another instance's readout in
            // the slot is left alone.
            if (Daylight.Page != null && Daylight.Page.Panel == (Action)Readout)
                Daylight.Page.Panel = null;
        }

        private void Readout()
        {
            GUILayout.Label(said, Host.Small);
        }

        private void LateUpdate()
        {
            // Filmed is checked for null before the cast, so an unset choice counts as not wanted.
            bool wanted = Daylight.On && Daylight.Filmed != null && (bool)Daylight.Filmed;
            IFilm? film = wanted ? Film.Best : null;
            // Claimed again every frame, so the readout returns as soon as another owner clears
            // the slot.
            if (Daylight.Page != null && Daylight.Page.Panel == null) Daylight.Page.Panel = Readout;
            if (!wanted)
            {
                said = "In the editors the mod is the film look alone, and that is switched off.";
                return;
            }
            if (film == null)
            {
                said = "In the editors the mod is the film look alone. " + Film.WhyNot;
                return;
            }
            Film.Ask("Natural Light", FilmLook.Look(film, eye: 0f, air: 0f));
            said = "In the editors the mod is the film look alone (by " + film.Name + "): the lights and the eye are for flight and the space centre."
                + (film.Wide ? "" : " The game is not keeping more than white in its picture here: switch \"hdr\" on in the TUFX profile for the editor.");
        }
    }
}
