// Stand-in for Unity Netcode for GameObjects: FastBufferWriter / FastBufferReader, the byte buffers
// carried by custom named messages (little-endian, bool as one byte, Vector3 as three floats).
using System;
using Unity.Collections;

namespace Unity.Netcode;

public struct FastBufferWriter : IDisposable
{
    // Reference-type state so that copies of the struct share one buffer, as the real handle does.
    sealed class State
    {
        public byte[] Data;
        public int Length;
        public int MaxSize;
        public bool Disposed;
    }

    readonly State state;

    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        // As in Netcode: a maxSize below size means the buffer cannot grow past size.
        state = new State { Data = new byte[size], Length = 0, MaxSize = maxSize < size ? size : maxSize };
    }

    public void WriteValueSafe(in byte value)
    {
        int at = Reserve(1);
        state.Data[at] = value;
    }

    public void WriteValueSafe(in int value)
    {
        int at = Reserve(4);
        PutInt32(state.Data, at, value);
    }

    public void WriteValueSafe(in bool value)
    {
        int at = Reserve(1);
        state.Data[at] = value ? (byte)1 : (byte)0;
    }

    public void WriteValueSafe(in UnityEngine.Vector3 value)
    {
        int at = Reserve(12);
        PutInt32(state.Data, at, SingleBits(value.x));
        PutInt32(state.Data, at + 4, SingleBits(value.y));
        PutInt32(state.Data, at + 8, SingleBits(value.z));
    }

    public void Dispose()
    {
        if (state == null) return;
        state.Disposed = true;
        state.Data = Array.Empty<byte>();
        state.Length = 0;
    }

    /// <summary>Copy of exactly the bytes written so far (used by the sender).</summary>
    internal byte[] ToArray()
    {
        CheckUsable();
        var copy = new byte[state.Length];
        Buffer.BlockCopy(state.Data, 0, copy, 0, state.Length);
        return copy;
    }

    void CheckUsable()
    {
        if (state == null) throw new InvalidOperationException("FastBufferWriter was not constructed.");
        if (state.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
    }

    // Returns the offset to write count bytes at, growing the buffer up to MaxSize.
    int Reserve(int count)
    {
        CheckUsable();
        int needed = state.Length + count;
        if (needed > state.MaxSize) throw new OverflowException("Writing past the end of the buffer");
        if (needed > state.Data.Length)
        {
            int cap = Math.Max(needed, Math.Max(16, state.Data.Length * 2));
            if (cap > state.MaxSize) cap = state.MaxSize;
            var grown = new byte[cap];
            Buffer.BlockCopy(state.Data, 0, grown, 0, state.Length);
            state.Data = grown;
        }
        int at = state.Length;
        state.Length = needed;
        return at;
    }

    static int SingleBits(float f) => BitConverter.SingleToInt32Bits(f);

    static void PutInt32(byte[] b, int at, int v)
    {
        b[at] = (byte)v;
        b[at + 1] = (byte)(v >> 8);
        b[at + 2] = (byte)(v >> 16);
        b[at + 3] = (byte)(v >> 24);
    }
}

public struct FastBufferReader : IDisposable
{
    // Reference-type state so that copies of the struct share one read position.
    sealed class State
    {
        public byte[] Data;
        public int Position;
        public bool Disposed;
    }

    readonly State state;

    internal FastBufferReader(byte[] data)
    {
        state = new State { Data = data ?? Array.Empty<byte>(), Position = 0 };
    }

    public void ReadValueSafe(out byte value)
    {
        int at = Take(1);
        value = state.Data[at];
    }

    public void ReadValueSafe(out int value)
    {
        int at = Take(4);
        value = GetInt32(state.Data, at);
    }

    public void ReadValueSafe(out bool value)
    {
        int at = Take(1);
        value = state.Data[at] != 0;
    }

    public void ReadValueSafe(out UnityEngine.Vector3 value)
    {
        int at = Take(12);
        value = new UnityEngine.Vector3(
            SingleFromBits(GetInt32(state.Data, at)),
            SingleFromBits(GetInt32(state.Data, at + 4)),
            SingleFromBits(GetInt32(state.Data, at + 8)));
    }

    public void Dispose()
    {
        if (state == null) return;
        state.Disposed = true;
    }

    // Returns the offset to read count bytes from, advancing the position.
    int Take(int count)
    {
        if (state == null) throw new InvalidOperationException("FastBufferReader was not constructed.");
        if (state.Disposed) throw new ObjectDisposedException(nameof(FastBufferReader));
        if (state.Data.Length - state.Position < count) throw new OverflowException("Reading past the end of the buffer");
        int at = state.Position;
        state.Position += count;
        return at;
    }

    static float SingleFromBits(int bits) => BitConverter.Int32BitsToSingle(bits);

    static int GetInt32(byte[] b, int at)
        => b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24);
}
