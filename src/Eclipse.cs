/*
 * Finds, for one place, the body that hides the largest share of the sun's disc, and publishes the
 * share left, the body's name and any limb glow in static fields that Look resets on every call.
 * Look turns each body into an angular radius and an angle from the sun's centre, and Shared gives
 * the overlapped fraction of the sun's disc.
 */
using System;
using UnityEngine;

namespace NaturalLight
{
    /// <summary>Whether the sun is being stood between: the body that covers most of it from a
    /// place, and how much.</summary>
    internal static class Eclipse
    {
        /// <summary>How much sun this is, 0 -- blacked out -- to 1 -- the whole of it.</summary>
        public static float Left = 1;

        /// <summary>The glow of an atmosphere's limb when the sun is wholly behind a body that has
        /// one; black otherwise.</summary>
        public static Color Ring = Color.black;

        /// <summary>What is doing it.</summary>
        public static string By = "";

        /// <summary>How much of a disc of radius rs is behind one of radius rb, their middles
        /// apart by apart.</summary>
        internal static float Shared(double rs, double rb, double apart)
        {
            if (apart >= rs + rb) { return 0; }
            // One disc lies wholly inside the other: a body disc of radius 0.5 inside a sun of 1
            // covers 0.25, and a larger body covers all.
            if (apart <= Math.Abs(rb - rs)) { return (float)(rb < rs ? rb * rb / (rs * rs) : 1); }
            // Area of the lens where two circles overlap; the clamps keep Acos and Sqrt inside
            // their domains against rounding.
            double lens = rs * rs * Math.Acos(Math.Max(-1, Math.Min(1, (apart * apart + rs * rs - rb * rb) / (2 * apart * rs))))
                        + rb * rb * Math.Acos(Math.Max(-1, Math.Min(1, (apart * apart + rb * rb - rs * rs) / (2 * apart * rb))))
                        - 0.5 * Math.Sqrt(Math.Max(0, (-apart + rs + rb) * (apart + rs - rb) * (apart - rs + rb) * (apart + rs + rb)));
            return (float)Math.Min(1, Math.Max(0, lens / (Math.PI * rs * rs)));
        }

        /// <summary>The eclipse at place, against every body but the sun and home, by the
        /// apparent sizes of the sun and of each body.</summary>
        public static void Look(Vector3d place, CelestialBody home, CelestialBody sun)
        {
            Left = 1; Ring = Color.black; By = "";
            if (sun == null || FlightGlobals.Bodies == null) { return; }
            Vector3d toward = sun.position - place; double away = toward.magnitude;

            // Inside the sun.
            if (away <= sun.Radius) { return; }
            // Angular radius of the sun as seen from the place.
            double apparent = Math.Asin(Math.Min(1, sun.Radius / away));
            float dim = 0;
            Vector3d along = toward / away;
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body == null || body == sun || body == home) { continue; }
                Vector3d them = body.position - place; double far = them.magnitude;
                // Only bodies nearer than the sun, with the place outside them, can cover it.
                if (far >= away || far <= body.Radius) { continue; }
                double lies = Vector3d.Dot(them, along);

                // Behind the place, away from the sun.
                if (lies <= 0) { continue; }
                double size = Math.Asin(Math.Min(1, body.Radius / far));
                // Angle between the directions to the body and to the sun.
                double apart = Math.Acos(Math.Max(-1, Math.Min(1, lies / far)));
                if (apart >= apparent + size) { continue; }

                float covered = Shared(apparent, size, apart);
                // Only the single largest cover counts; covers by several bodies are not added
                // together.
                if (covered > dim)
                {
                    dim = covered; By = body.bodyName;
                    // The ring is given only for a body with an atmosphere that covers more than
                    // 99.9% of the sun.
                    Ring = body.atmosphere && covered > 0.999f ? new Color(1f, 0.32f, 0.12f) * 0.0004f : Color.black;
                }
            }
            Left = 1f - dim;
        }
    }
}
