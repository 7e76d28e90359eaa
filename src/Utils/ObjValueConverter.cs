/*
 * Moves an int into and out of an SDOObject<T> when T is one of six integer types, picking the
 * branch by comparing typeof(T) at run time. On write, a narrowing cast to the target type comes
 * before Convert.ChangeType, so out-of-range values wrap instead of throwing. If T is any other
 * struct, a write leaves obj.Value untouched and a read returns 0.
 */
using TivaCUpdater.Communication;

namespace TivaCUpdater.Utils;

public static class ObjValueConverter
{
    /// <summary>
    /// Converts an int value and puts the result into an Object Value of type T.
    /// </summary>
    public static void ConvertIntToObjValue<T>(int value, SDOObject<T> obj)
         where T : struct
    {
        if (typeof(T) == typeof(int))
        {
            obj.Value = (T)System.Convert.ChangeType(value, typeof(T));
        }
        else if (typeof(T) == typeof(uint))
        {
            // A negative input wraps in the default unchecked context, so -1 is stored as
            // 4294967295.
            obj.Value = (T)System.Convert.ChangeType((uint)value, typeof(T));
        }
        else if (typeof(T) == typeof(short))
        {
            obj.Value = (T)System.Convert.ChangeType((short)value, typeof(T));
        }
        else if (typeof(T) == typeof(ushort))
        {
            obj.Value = (T)System.Convert.ChangeType((ushort)value, typeof(T));
        }
        else if (typeof(T) == typeof(byte))
        {
            obj.Value = (T)System.Convert.ChangeType((byte)value, typeof(T));
        }
        else if (typeof(T) == typeof(sbyte))
        {
            obj.Value = (T)System.Convert.ChangeType((sbyte)value, typeof(T));
        }
    }

    /// <summary>
    /// Converts the value of an Object Value of type T into an int value and returns it.
    /// </summary>
    /// <returns>The int value of the object value.</returns>
    public static int ConvertObjValueToInt<T>(SDOObject<T> obj)
         where T : struct
    {
        // This stays 0 when T matches none of the six handled types.
        int result = 0;
        if (typeof(T) == typeof(int))
        {
            result = (int)System.Convert.ChangeType(obj.Value, typeof(int));
        }
        else if (typeof(T) == typeof(uint))
        {
            // A value above int.MaxValue comes back negative, so 4294967295 returns -1.
            result = (int)(uint)System.Convert.ChangeType(obj.Value, typeof(uint));
        }
        else if (typeof(T) == typeof(short))
        {
            // short and sbyte sign-extend into the int, while ushort and byte zero-extend, so a
            // ushort holding 65535 returns 65535.
            result = (short)System.Convert.ChangeType(obj.Value, typeof(short));
        }
        else if (typeof(T) == typeof(ushort))
        {
            result = (ushort)System.Convert.ChangeType(obj.Value, typeof(ushort));
        }
        else if (typeof(T) == typeof(byte))
        {
            result = (byte)System.Convert.ChangeType(obj.Value, typeof(byte));
        }
        else if (typeof(T) == typeof(sbyte))
        {
            result = (sbyte)System.Convert.ChangeType(obj.Value, typeof(sbyte));
        }

        return result;
    }
}
