// Stand-in for Unity Netcode for GameObjects: FastBufferWriter / FastBufferReader, the byte buffers
// carried by custom named messages (little-endian, bool as one byte, Vector3 as three floats).
using System;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public struct FastBufferWriter : IDisposable
{
    private readonly MemoryStream buffer;
    private readonly BinaryWriter writer;

    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        buffer = new MemoryStream(size);
        writer = new BinaryWriter(buffer);
    }

    public void WriteValueSafe(in byte value) => writer.Write(value);

    public void WriteValueSafe(in int value) => writer.Write(value);

    public void WriteValueSafe(in bool value) => writer.Write(value);

    public void WriteValueSafe(in Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public void Dispose() => writer.Dispose();

    // The bytes written so far, for the sender.
    internal byte[] ToArray() => buffer.ToArray();
}

public struct FastBufferReader : IDisposable
{
    private readonly BinaryReader reader;

    internal FastBufferReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));

    public void ReadValueSafe(out byte value) => value = reader.ReadByte();

    public void ReadValueSafe(out int value) => value = reader.ReadInt32();

    public void ReadValueSafe(out bool value) => value = reader.ReadBoolean();

    public void ReadValueSafe(out Vector3 value) => value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public void Dispose() => reader.Dispose();
}
