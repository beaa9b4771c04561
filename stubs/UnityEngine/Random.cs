// Stand-in for Unity's Random: a plain managed source of random numbers (a seeded System.Random
// behind a lock, so it is safe from any thread) for the members the plug-in reads.
namespace UnityEngine
{
    /// <summary>Engine-wide random numbers. Seeded with a fixed value so runs repeat.</summary>
    public static class Random
    {
        static readonly object gate = new object();
        static System.Random source = new System.Random(0);

        /// <summary>A random number from 0 to 1.</summary>
        public static float value
        {
            get
            {
                lock (gate)
                {
                    return (float)source.NextDouble();
                }
            }
        }
    }
}
