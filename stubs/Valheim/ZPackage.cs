// Stand-in for the game (assembly_valheim): a serialized value stream; values are read back in the order written.
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? ""))
    {
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public byte[] GenerateHash() => SHA512.HashData(GetArray());

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data) => m_writer.Write(data);

    public void Write(sbyte data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(short data) => m_writer.Write(data);

    public void Write(ushort data) => m_writer.Write(data);

    public void Write(int data) => m_writer.Write(data);

    public void Write(uint data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public void Write(ulong data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);

    public void Write(double data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Vector2i v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(Quaternion v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
        m_writer.Write(v.w);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte ReadByte() => m_reader.ReadByte();

    public bool ReadBool() => m_reader.ReadBoolean();

    public ushort ReadUShort() => m_reader.ReadUInt16();

    public int ReadInt() => m_reader.ReadInt32();

    public uint ReadUInt() => m_reader.ReadUInt32();

    public int ReadNumItems() => m_reader.ReadInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public float ReadSingle() => m_reader.ReadSingle();

    public double ReadDouble() => m_reader.ReadDouble();

    public string ReadString() => m_reader.ReadString();

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());

    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}
