// Plain stand-in for the game's planet-system API: CelestialBody and what hangs on it (Orbit,
// PQS/PQ terrain, AtmosphereFromGround), Planetarium, the Sun, ScaledSpace, ScaledCamera and
// GalaxyCubeControl. Public fields are filled by whoever makes the world.
using System;
using UnityEngine;

/// <summary>
/// A planet, moon or star. Its centre is its transform's position; its transform's rotation sets
/// its axes (north along local +y, longitude 0 along local +x, longitude 90 along local +z).
/// </summary>
public class CelestialBody : MonoBehaviour
{
    public string bodyName = "";
    /// <summary>Radius at sea level, in metres.</summary>
    public double Radius = 600000.0;
    /// <summary>Surface gravity in g.</summary>
    public double GeeASL = 1.0;
    public bool isStar;
    /// <summary>The body GetHomeBody returns (the first one so marked in FlightGlobals.Bodies).</summary>
    public bool isHomeWorld;
    public bool ocean;
    public bool atmosphere;
    /// <summary>Height of the top of the air above sea level, in metres.</summary>
    public double atmosphereDepth;
    /// <summary>Air pressure at sea level in kPa (GetPressure falls from it to nothing at atmosphereDepth).</summary>
    public double atmospherePressureSeaLevel = 101.325;
    public Color atmosphericAmbientColor = Color.black;
    /// <summary>The body this one goes round (the star: itself or null).</summary>
    public CelestialBody referenceBody;
    public Orbit orbit;
    /// <summary>The small copy of the body drawn in scaled space (its renderer holds the colour map).</summary>
    public GameObject scaledBody;
    /// <summary>The terrain; null where the body has no ground (a star, or not near).</summary>
    public PQS pqsController;
    /// <summary>The sky drawn from the ground; null without air.</summary>
    public AtmosphereFromGround afg;

    /// <summary>The centre of the body, in world space.</summary>
    public Vector3d position => transform.position;

    /// <summary>Height above sea level of a world position.</summary>
    public double GetAltitude(Vector3d worldPos)
    {
        return (worldPos - position).magnitude - Radius;
    }

    /// <summary>Latitude in degrees, -90 to 90, of a world position.</summary>
    public double GetLatitude(Vector3d worldPos)
    {
        Vector3d d = Local(worldPos);
        double m = d.magnitude;
        return m > 0.0 ? Math.Asin(Math.Max(-1.0, Math.Min(1.0, d.y / m))) * 180.0 / Math.PI : 0.0;
    }

    /// <summary>Longitude in degrees, -180 to 180, of a world position.</summary>
    public double GetLongitude(Vector3d worldPos)
    {
        Vector3d d = Local(worldPos);
        return Math.Atan2(d.z, d.x) * 180.0 / Math.PI;
    }

    public void GetLatLonAlt(Vector3d worldPos, out double lat, out double lon, out double alt)
    {
        lat = GetLatitude(worldPos);
        lon = GetLongitude(worldPos);
        alt = GetAltitude(worldPos);
    }

    /// <summary>
    /// Height of the ground above sea level at a latitude and longitude (degrees), from the PQS;
    /// 0 without one. Below sea level is given as 0 unless allowNegative.
    /// </summary>
    public double TerrainAltitude(double latitude, double longitude, bool allowNegative = false)
    {
        double h = pqsController != null && pqsController.height != null ? pqsController.height(latitude, longitude) : 0.0;
        return allowNegative ? h : Math.Max(0.0, h);
    }

    /// <summary>
    /// Air pressure in kPa at a height above sea level: atmospherePressureSeaLevel at 0, falling
    /// off exponentially (scale height atmosphereDepth / 12), and 0 from atmosphereDepth up or
    /// without air.
    /// </summary>
    public double GetPressure(double altitude)
    {
        if (!atmosphere || atmosphereDepth <= 0.0 || altitude >= atmosphereDepth) return 0.0;
        return atmospherePressureSeaLevel * Math.Exp(-12.0 * Math.Max(0.0, altitude) / atmosphereDepth);
    }

    // The offset from the centre, in the body's own axes.
    private Vector3d Local(Vector3d worldPos)
    {
        Vector3d d = worldPos - position;
        double m = d.magnitude;
        if (m <= 0.0) return Vector3d.zero;
        // Rotated as a unit vector, so that float rounding does not depend on the distance.
        Vector3d way = Quaternion.Inverse(transform.rotation) * (Vector3)(d / m);
        return way * m;
    }
}

/// <summary>A body's path round its parent.</summary>
public class Orbit
{
    public double semiMajorAxis;
}

/// <summary>A body's terrain.</summary>
public class PQS : MonoBehaviour
{
    /// <summary>Ground height above sea level, in metres, at (latitude, longitude) in degrees; null: flat at 0.</summary>
    public Func<double, double, double> height;
}

/// <summary>One piece of a body's terrain mesh (found on the ground's objects).</summary>
public class PQ : MonoBehaviour
{
}

/// <summary>The sky as drawn from the ground.</summary>
public class AtmosphereFromGround : MonoBehaviour
{
    /// <summary>The wavelengths, in micrometres, of the red, green and blue light the air scatters, e.g. (0.65, 0.57, 0.475).</summary>
    public Color waveLength;
}

/// <summary>The planet system's clock and its star.</summary>
public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;

    /// <summary>Universal time in seconds; the world-maker moves it on.</summary>
    public static double UniversalTime;

    /// <summary>The star the game lights the system from.</summary>
    public CelestialBody Sun;

    public static double GetUniversalTime()
    {
        return UniversalTime;
    }
}

/// <summary>The game's sun: holds the directional light that lights the scene.</summary>
public class Sun : MonoBehaviour
{
    public static Sun Instance;

    private Light ownLight;

    /// <summary>The sun's light; unless set, the Light on the sun's own object.</summary>
    public Light sunLight
    {
        get { return ownLight != null ? ownLight : GetComponent<Light>(); }
        set { ownLight = value; }
    }
}

/// <summary>Scaled space: the small copy of the planet system that far bodies are drawn in.</summary>
public static class ScaledSpace
{
    /// <summary>How many times smaller scaled space is than the world.</summary>
    public static double ScaleFactor = 6000.0;

    public static Vector3d LocalToScaledSpace(Vector3d localSpacePoint)
    {
        return localSpacePoint / ScaleFactor;
    }
}

/// <summary>The camera that draws scaled space.</summary>
public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance;

    private Camera own;

    /// <summary>The camera; unless set, the Camera on this object.</summary>
    public Camera cam
    {
        get { return own != null ? own : GetComponent<Camera>(); }
        set { own = value; }
    }
}

/// <summary>The star and galaxy backdrop cube.</summary>
public class GalaxyCubeControl : MonoBehaviour
{
    public static GalaxyCubeControl Instance;

    /// <summary>The backdrop's colour at its brightest (the game fades towards min by day).</summary>
    public Color maxGalaxyColor = Color.white;
    public Color minGalaxyColor = Color.black;
}
