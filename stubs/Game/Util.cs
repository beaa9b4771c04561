// Plain stand-in for the game's utility API: the double-precision vector Vector3d, KSPUtil
// (where the game lies), AssemblyLoader (the plug-ins loaded), and the KSP.UI.Screens.Flight
// namespace that a using names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>A vector of doubles; converts to and from Unity's Vector3 without a cast.</summary>
public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero => new Vector3d(0.0, 0.0, 0.0);

    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    /// <summary>This vector with length one, or zero when it is (almost) zero.</summary>
    public Vector3d normalized
    {
        get
        {
            double m = magnitude;
            return m > 1e-15 ? new Vector3d(x / m, y / m, z / m) : zero;
        }
    }

    public static double Dot(Vector3d a, Vector3d b)
    {
        return a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public static Vector3d operator +(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Vector3d operator -(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static Vector3d operator -(Vector3d a)
    {
        return new Vector3d(-a.x, -a.y, -a.z);
    }

    public static Vector3d operator *(Vector3d a, double d)
    {
        return new Vector3d(a.x * d, a.y * d, a.z * d);
    }

    public static Vector3d operator /(Vector3d a, double d)
    {
        return new Vector3d(a.x / d, a.y / d, a.z / d);
    }

    public static implicit operator Vector3(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    public static implicit operator Vector3d(Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }

    public override string ToString()
    {
        return "[" + x.ToString("G", CultureInfo.InvariantCulture) + ", "
            + y.ToString("G", CultureInfo.InvariantCulture) + ", "
            + z.ToString("G", CultureInfo.InvariantCulture) + "]";
    }
}

/// <summary>Where the game lies.</summary>
public static class KSPUtil
{
    private static string root;

    /// <summary>
    /// The folder that holds GameData/, ending in a slash. Settable; until set it is the current
    /// directory.
    /// </summary>
    public static string ApplicationRootPath
    {
        get { return WithSlash(root ?? Directory.GetCurrentDirectory()); }
        set { root = value; }
    }

    private static string WithSlash(string path)
    {
        return path.EndsWith("/", StringComparison.Ordinal) || path.EndsWith("\\", StringComparison.Ordinal)
            ? path : path + "/";
    }
}

/// <summary>The plug-in assemblies the game has loaded.</summary>
public static class AssemblyLoader
{
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    /// <summary>One loaded plug-in assembly.</summary>
    public class LoadedAssembly
    {
        /// <summary>The assembly's simple name, e.g. "NaturalLight".</summary>
        public string name;
        public Assembly assembly;
        /// <summary>The file it was loaded from ("" when none).</summary>
        public string path;

        public LoadedAssembly(Assembly assembly)
        {
            this.assembly = assembly;
            name = assembly.GetName().Name;
            path = assembly.Location;
        }
    }
}

namespace KSP.UI.Screens.Flight
{
    // Visors.cs has `using KSP.UI.Screens.Flight;` and uses nothing from it; this namespace only
    // has to exist.
    internal static class NamespaceHolder
    {
    }
}
