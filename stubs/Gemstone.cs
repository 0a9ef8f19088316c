// Stand-in for the Gemstone core library, which no registry serves: only the members the parts call.
using System.Buffers.Binary;

namespace Gemstone;

public static class BigEndian
{
    public static long ToInt64(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt64BigEndian(buffer.AsSpan(startIndex));

    public static byte[] GetBytes(long value)
    {
        byte[] buffer = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(buffer, value);
        return buffer;
    }
}

public class EventArgs<T>(T argument) : EventArgs
{
    public T Argument { get; } = argument;
}

public class EventArgs<T1, T2>(T1 argument1, T2 argument2) : EventArgs
{
    public T1 Argument1 { get; } = argument1;
    public T2 Argument2 { get; } = argument2;
}

public class EventArgs<T1, T2, T3>(T1 argument1, T2 argument2, T3 argument3) : EventArgs<T1, T2>(argument1, argument2)
{
    public T3 Argument3 { get; } = argument3;
}

public readonly record struct Ticks(long Value)
{
    public static implicit operator long(Ticks ticks) => ticks.Value;
    public static implicit operator Ticks(long value) => new(value);
    public static implicit operator DateTime(Ticks ticks) => new(ticks.Value, DateTimeKind.Utc);
    public static implicit operator Ticks(DateTime time) => new(time.Ticks);
}
