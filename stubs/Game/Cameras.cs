// Plain stand-in for the game's camera API: the flight camera, the cabin (internal) camera and
// cabin models, the cabin's sun, the camera manager and the map view. Public fields and the
// static instances are filled by whoever makes the world.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The camera that follows the craft in flight.</summary>
public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;

    private Camera own;

    /// <summary>The main flight camera ("Camera 00"); unless set, the Camera on this object.</summary>
    public Camera mainCamera
    {
        get { return own != null ? own : GetComponent<Camera>(); }
        set { own = value; }
    }

    /// <summary>How far the camera is from the active craft, in metres (0 without one).</summary>
    public float Distance
    {
        get
        {
            Camera cam = mainCamera;
            Vessel v = FlightGlobals.ActiveVessel;
            return cam != null && v != null ? Vector3.Distance(cam.transform.position, v.transform.position) : 0f;
        }
    }
}

/// <summary>The camera that draws the cabin from inside; a Camera sits on the same object.</summary>
public class InternalCamera : MonoBehaviour
{
    public static InternalCamera Instance;
}

/// <summary>The space the cabins are built in, apart from the world.</summary>
public class InternalSpace : MonoBehaviour
{
    public static InternalSpace Instance;

    /// <summary>
    /// A rotation in cabin space as a rotation in the world: cabins turn with the active craft,
    /// so this is the craft's rotation after undoing this object's own.
    /// </summary>
    public static Quaternion InternalToWorld(Quaternion internalRotation)
    {
        Quaternion craft = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.transform.rotation : Quaternion.identity;
        Quaternion space = Instance != null ? Instance.transform.rotation : Quaternion.identity;
        return craft * Quaternion.Inverse(space) * internalRotation;
    }
}

/// <summary>A part's cabin, as seen from inside.</summary>
public class InternalModel : MonoBehaviour
{
    /// <summary>The kind of cabin; cabins of one kind are alike.</summary>
    public string internalName = "";
    public Part part;
    public List<InternalSeat> seats = new List<InternalSeat>();
}

/// <summary>A seat of a cabin.</summary>
public class InternalSeat
{
    public Transform seatTransform;
    /// <summary>The kerbal sitting there, or null.</summary>
    public Kerbal kerbalRef;
}

/// <summary>The light that stands for the sun in the cabin; a Light sits on the same object.</summary>
public class IVASun : MonoBehaviour
{
    /// <summary>The cabin light's strength relative to the sun's.</summary>
    public float intensityScalar = 1f;
}

/// <summary>Which view the player is in.</summary>
public class CameraManager : MonoBehaviour
{
    public enum CameraMode
    {
        Flight,
        Internal,
        IVA
    }

    public static CameraManager Instance;

    public CameraMode currentCameraMode = CameraMode.Flight;
}

/// <summary>The map of the system.</summary>
public static class MapView
{
    /// <summary>True while the map is shown instead of the flight.</summary>
    public static bool MapIsEnabled;
}
