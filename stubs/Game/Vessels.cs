// Plain stand-in for the game's craft API: FlightGlobals, Vessel, Part, PartModule and the
// modules the plug-in looks for, the saved-craft snapshots, kerbals and crew. Public fields are
// filled by whoever makes the world.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The flight scene's bodies and craft.</summary>
public static class FlightGlobals
{
    /// <summary>Every body of the system.</summary>
    public static List<CelestialBody> Bodies = new List<CelestialBody>();

    /// <summary>Every craft of the game, loaded or not.</summary>
    public static List<Vessel> Vessels = new List<Vessel>();

    /// <summary>The craft the player flies.</summary>
    public static Vessel ActiveVessel;

    /// <summary>True once the flight scene is set up.</summary>
    public static bool ready;

    private static CelestialBody mainBody;

    /// <summary>The body the flight is about; unless set, the active craft's main body.</summary>
    public static CelestialBody currentMainBody
    {
        get
        {
            if (mainBody != null) return mainBody;
            return ActiveVessel != null ? ActiveVessel.mainBody : null;
        }
        set { mainBody = value; }
    }

    /// <summary>The craft of Vessels that are loaded (near enough to be drawn and simulated).</summary>
    public static List<Vessel> VesselsLoaded
    {
        get
        {
            List<Vessel> loaded = new List<Vessel>();
            foreach (Vessel v in Vessels)
            {
                if (v != null && v.loaded) loaded.Add(v);
            }
            return loaded;
        }
    }

    /// <summary>The first body in Bodies marked isHomeWorld, or null.</summary>
    public static CelestialBody GetHomeBody()
    {
        foreach (CelestialBody b in Bodies)
        {
            if (b != null && b.isHomeWorld) return b;
        }
        return null;
    }

    /// <summary>Straight up at a world position: away from the centre of currentMainBody (or the home body).</summary>
    public static Vector3 getUpAxis(Vector3d position)
    {
        CelestialBody body = currentMainBody;
        if (body == null) body = GetHomeBody();
        if (body == null) return Vector3.up;
        return (position - body.position).normalized;
    }
}

/// <summary>What kind of thing a craft is.</summary>
public enum VesselType
{
    Ship,
    SpaceObject,
    EVA,
    Flag
}

/// <summary>
/// A craft: its parts are Part components (usually on children of the craft's object). Its
/// place, height and latitude are worked out from its transform and mainBody.
/// </summary>
public class Vessel : MonoBehaviour
{
    /// <summary>Where a craft is.</summary>
    public enum Situations
    {
        LANDED,
        FLYING
    }

    public Guid id = Guid.NewGuid();
    public string vesselName = "";
    public VesselType vesselType = VesselType.Ship;
    public Situations situation = Situations.LANDED;
    /// <summary>The body the craft is at.</summary>
    public CelestialBody mainBody;
    public List<Part> parts = new List<Part>();
    /// <summary>Loaded: near enough to be drawn and simulated (true unless set false).</summary>
    public bool loaded = true;
    /// <summary>Packed: on rails, its physics off.</summary>
    public bool packed;
    /// <summary>Speed over the ground, m/s.</summary>
    public double srfSpeed;
    /// <summary>The craft as saved; used for craft that are not loaded.</summary>
    public ProtoVessel protoVessel;

    private KerbalEVA eva;
    private Transform reference;

    /// <summary>The kerbal of an EVA craft; unless set, the KerbalEVA under an EVA craft's object.</summary>
    public KerbalEVA evaController
    {
        get
        {
            if (eva != null) return eva;
            if (vesselType != VesselType.EVA) return null;
            KerbalEVA[] found = GetComponentsInChildren<KerbalEVA>(false);
            return found.Length > 0 ? found[0] : null;
        }
        set { eva = value; }
    }

    /// <summary>The transform the craft is steered from; unless set, the craft's own.</summary>
    public Transform ReferenceTransform
    {
        get { return reference != null ? reference : transform; }
        set { reference = value; }
    }

    /// <summary>The craft's place in the world (its transform's position).</summary>
    public Vector3d GetWorldPos3D()
    {
        return transform.position;
    }

    /// <summary>Centre of mass: the mean of the parts' positions, or the craft's position without parts.</summary>
    public Vector3d CoMD
    {
        get
        {
            Vector3d sum = Vector3d.zero;
            int n = 0;
            foreach (Part p in parts)
            {
                if (p == null) continue;
                sum = sum + (Vector3d)p.transform.position;
                n++;
            }
            return n > 0 ? sum / n : GetWorldPos3D();
        }
    }

    public Vector3 CoM => CoMD;

    /// <summary>Height above sea level.</summary>
    public double altitude => mainBody != null ? mainBody.GetAltitude(GetWorldPos3D()) : 0.0;

    public double latitude => mainBody != null ? mainBody.GetLatitude(GetWorldPos3D()) : 0.0;

    public double longitude => mainBody != null ? mainBody.GetLongitude(GetWorldPos3D()) : 0.0;

    /// <summary>Height of the ground under the craft above sea level (below 0 under the sea).</summary>
    public double terrainAltitude => mainBody != null ? mainBody.TerrainAltitude(latitude, longitude, true) : 0.0;

    /// <summary>Height above the ground, or above the sea where the ground is below it.</summary>
    public double radarAltitude
    {
        get
        {
            double ground = terrainAltitude;
            if (mainBody != null && mainBody.ocean) ground = Math.Max(0.0, ground);
            return altitude - ground;
        }
    }

    /// <summary>Air density in kg/m^3: 1.225 at 101.325 kPa, in proportion to mainBody's pressure here.</summary>
    public double atmDensity => mainBody != null ? mainBody.GetPressure(altitude) / 101.325 * 1.225 : 0.0;
}

/// <summary>
/// One part of a craft. Its modules are PartModule components on the part's own object; its
/// model is its child named "model" (or, without one, the part's own object).
/// </summary>
public class Part : MonoBehaviour
{
    public List<AttachNode> attachNodes = new List<AttachNode>();
    /// <summary>The cabin seen from inside; null for parts without one.</summary>
    public InternalModel internalModel;
    public AvailablePart partInfo;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();

    private Vessel own;

    /// <summary>The craft the part belongs to; unless set, the Vessel on the part's object or above it.</summary>
    public Vessel vessel
    {
        get { return own != null ? own : GetComponentInParent<Vessel>(); }
        set { own = value; }
    }

    /// <summary>Every T in the part's model, shown or not.</summary>
    public List<T> FindModelComponents<T>() where T : Component
    {
        Transform model = transform.Find("model");
        return new List<T>((model != null ? model : transform).GetComponentsInChildren<T>(true));
    }

    /// <summary>The first module that is a T, or null.</summary>
    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in GetComponents<PartModule>())
        {
            if (m is T t) return t;
        }
        return null;
    }

    /// <summary>Every module that is a T.</summary>
    public List<T> FindModulesImplementing<T>() where T : class
    {
        List<T> found = new List<T>();
        foreach (PartModule m in GetComponents<PartModule>())
        {
            if (m is T t) found.Add(t);
        }
        return found;
    }
}

/// <summary>A behaviour of a part, on the part's object.</summary>
public class PartModule : MonoBehaviour
{
    private Part own;

    /// <summary>The part; unless set, the Part on this object or above it.</summary>
    public Part part
    {
        get { return own != null ? own : GetComponentInParent<Part>(); }
        set { own = value; }
    }

    public Vessel vessel
    {
        get
        {
            Part p = part;
            return p != null ? p.vessel : null;
        }
    }
}

/// <summary>An engine.</summary>
public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public bool flameout;
    /// <summary>Thrust now, in kN.</summary>
    public float finalThrust;
    public List<Propellant> propellants = new List<Propellant>();
    /// <summary>The nozzles: each points (forward) the way the exhaust goes.</summary>
    public List<Transform> thrustTransforms = new List<Transform>();
}

/// <summary>What an engine burns.</summary>
public class Propellant
{
    /// <summary>The resource's name, e.g. "LiquidFuel".</summary>
    public string name = "";
}

/// <summary>A wing.</summary>
public class ModuleLiftingSurface : PartModule
{
    public float deflectionLiftCoeff;
}

/// <summary>A moving wing surface (elevator, aileron, rudder).</summary>
public class ModuleControlSurface : ModuleLiftingSurface
{
}

/// <summary>A part's lamp switch.</summary>
public class ModuleLight : PartModule
{
}

/// <summary>A solar panel that opens.</summary>
public class ModuleDeployableSolarPanel : PartModule
{
}

/// <summary>A kerbal out of the craft: the module on the kerbal's own part.</summary>
public class KerbalEVA : PartModule
{
}

/// <summary>A kerbal's body as drawn in a seat.</summary>
public class Kerbal : MonoBehaviour
{
    public Transform eyeTransform;
}

/// <summary>One of the crew.</summary>
public class ProtoCrewMember
{
    public string name = "";
}

/// <summary>A place on a part where another part fits.</summary>
public class AttachNode
{
    /// <summary>In the part's own space.</summary>
    public Vector3 position;
    /// <summary>0: small (0.625 m), 1: 1.25 m, 2: 2.5 m ...</summary>
    public int size = 1;
}

/// <summary>A kind of part, as listed in the game's part list.</summary>
public class AvailablePart
{
    public string title = "";
    /// <summary>The part made from this kind, kept as a pattern.</summary>
    public Part partPrefab;
}

/// <summary>A craft as saved.</summary>
public class ProtoVessel
{
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
}

/// <summary>A part as saved.</summary>
public class ProtoPartSnapshot
{
    public AvailablePart partInfo;
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
}

/// <summary>A part's module as saved.</summary>
public class ProtoPartModuleSnapshot
{
    /// <summary>The module's class name, e.g. "ModuleDeployableSolarPanel".</summary>
    public string moduleName = "";
}
