// Stand-in for the host's Unity engine: only the members the mod calls, with plain working logic.
using System;

namespace UnityEngine
{
    public class Texture2D
    {
        /// <summary>
        /// Only a name field; Unity's Texture2D holds image data and gets its name from Object.
        /// </summary>
        public string name;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
