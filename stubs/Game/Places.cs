// Plain stand-in for the game's space-centre API: SpaceCenter, PSystemSetup with its facilities
// and spawn points, LaunchSite, and the buildings' TimeOfDayAnimation. Public fields and the
// static instances are filled by whoever makes the world.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The space centre, as seen in the space-centre scene.</summary>
public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance;

    /// <summary>The body the centre stands on.</summary>
    public CelestialBody cb;

    private Transform own;

    /// <summary>The centre's place; unless set, this object's transform.</summary>
    public Transform SpaceCenterTransform
    {
        get { return own != null ? own : transform; }
        set { own = value; }
    }
}

/// <summary>What the game sets up with the planet system: the centre's buildings and launch sites.</summary>
public class PSystemSetup : MonoBehaviour
{
    public static PSystemSetup Instance;

    /// <summary>The centre's buildings (runway and launch pad among them).</summary>
    public SpaceCenterFacility[] SpaceCenterFacilities = new SpaceCenterFacility[0];

    /// <summary>The buildings that craft are launched from.</summary>
    public SpaceCenterFacility[] SpaceCenterFacilityLaunchSites = new SpaceCenterFacility[0];

    /// <summary>The other launch sites.</summary>
    public List<LaunchSite> LaunchSites = new List<LaunchSite>();

    /// <summary>One building of the space centre.</summary>
    public class SpaceCenterFacility
    {
        /// <summary>E.g. "Runway", "LaunchPad", "VehicleAssemblyBuilding".</summary>
        public string name = "";
        public Transform facilityTransform;
        public SpawnPoint[] spawnPoints = new SpawnPoint[0];

        /// <summary>Where a craft is put down at the facility.</summary>
        public class SpawnPoint
        {
            /// <summary>A path under facilityTransform (as Transform.Find takes it).</summary>
            public string spawnTransformURL = "";
        }
    }
}

/// <summary>A place to launch from.</summary>
public class LaunchSite
{
    public string name = "";
    public Transform launchSiteTransform;
    public List<SpawnPoint> spawnPoints = new List<SpawnPoint>();

    /// <summary>Where a craft is put down at the site.</summary>
    public class SpawnPoint
    {
        /// <summary>A path under launchSiteTransform (as Transform.Find takes it).</summary>
        public string spawnTransformURL = "";
    }
}

/// <summary>Runs a building's lights with the time of day.</summary>
public class TimeOfDayAnimation : MonoBehaviour
{
    /// <summary>The glow of the building's windows and lamps now; alpha is how far they are on, 0 by day to 1 by night.</summary>
    public Color emissiveColor;
}
