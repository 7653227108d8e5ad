/*
 * Converts Unity vectors and quaternions to float arrays and back, so they can be stored under a
 * byte key in a DataObject with SetFloats and read back with GetValue<float[]>. Components are
 * kept in x, y, z, w order: three entries for a Vector3, two for a Vector2 and four for a
 * Quaternion. The DataObject getters return null when the DataObject itself is null, and the
 * setters do nothing in that case.
 */
using UnityEngine;
using Haste.Data;

namespace FENRIVIA.RealTime
{
    public static class NetworkExtension
    {
        public static float[] ToArray(this Vector3 position)
        {
            float[] array = new float[3];
            array[0] = position.x;
            array[1] = position.y;
            array[2] = position.z;
            return array;
        }

        /// <summary>
        /// Only the first three entries are read, so any extra entries are ignored. A shorter array
        /// throws IndexOutOfRangeException, and a null array throws NullReferenceException.
        /// </summary>
        public static Vector3 ToVector3(this float[] array)
        {
            return new Vector3(array[0], array[1], array[2]);
        }

        public static float[] ToArray(this Vector2 position)
        {
            float[] array = new float[2];
            array[0] = position.x;
            array[1] = position.y;
            return array;
        }

        public static Vector2 ToVector2(this float[] array)
        {
            return new Vector2(array[0], array[1]);
        }

        public static float[] ToArray(this Quaternion rotation)
        {
            float[] array = new float[4];
            array[0] = rotation.x;
            array[1] = rotation.y;
            array[2] = rotation.z;
            array[3] = rotation.w;
            return array;
        }

        public static Quaternion ToQuaternion(this float[] array)
        {
            return new Quaternion(array[0], array[1], array[2], array[3]);
        }

        /// <summary>
        /// The null result covers only a null DataObject. The looked-up array is converted
        /// directly, so a null array from the lookup throws inside ToVector3.
        /// </summary>
        public static Vector3? GetVector3(this DataObject data, byte key)
        {
            if (data == null)
            {
                return null;
            }
            return data.GetValue<float[]>(key).ToVector3();
        }

        public static Vector2? GetVector2(this DataObject data, byte key)
        {
            if (data == null)
            {
                return null;
            }
            return data.GetValue<float[]>(key).ToVector2();
        }

        public static Quaternion? GetQuaternion(this DataObject data, byte key)
        {
            if (data == null)
            {
                return null;
            }
            return data.GetValue<float[]>(key).ToQuaternion();
        }

        /// <summary>
        /// Example: Vector3(1, 2, 3) is stored as {1, 2, 3} under the key, and GetVector3 on the
        /// same key rebuilds Vector3(1, 2, 3).
        /// </summary>
        public static void SetVector3(this DataObject data, byte key, Vector3 vector)
        {
            if (data == null)
            {
                return;
            }
            data.SetFloats(key, vector.ToArray());
        }

        public static void SetVector2(this DataObject data, byte key, Vector2 vector)
        {
            if (data == null)
            {
                return;
            }
            data.SetFloats(key, vector.ToArray());
        }

        public static void SetQuaternion(this DataObject data, byte key, Quaternion quaternion)
        {
            if (data == null)
            {
                return;
            }
            data.SetFloats(key, quaternion.ToArray());
        }
    }
}
