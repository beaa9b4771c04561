// A small working replacement of Keystone's camera names, written from the plug-in's calls.
using UnityEngine;

namespace Keystone
{
    /// <summary>Finds the game's cameras by their names.</summary>
    public static class Names
    {
        /// <summary>
        /// The first camera with this name among Camera.allCameras (enabled cameras on active
        /// objects, by depth). Without activeOnly a disabled camera on an active object counts
        /// too, after those. Null when there is none.
        /// </summary>
        public static Camera CameraNamed(string name, bool activeOnly)
        {
            if (name == null) return null;
            foreach (Camera cam in Camera.allCameras)
            {
                if (cam == null || cam.name != name) continue;
                if (activeOnly && !(cam.enabled && cam.gameObject.activeInHierarchy)) continue;
                return cam;
            }
            if (activeOnly) return null;
            foreach (Camera cam in UnityEngine.Object.FindObjectsOfType<Camera>())
            {
                if (cam != null && cam.name == name) return cam;
            }
            return null;
        }

        /// <summary>True when the camera is there and has this name.</summary>
        public static bool Is(Camera camera, string name)
        {
            return camera != null && camera.name == name;
        }
    }
}
