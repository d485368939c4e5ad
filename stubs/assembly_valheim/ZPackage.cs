// Stand-in for the game's ZPackage: a binary buffer written and read in order.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(string.IsNullOrEmpty(base64) ? null : Convert.FromBase64String(base64)) { }

    public void Clear()
    {
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(byte[] array)
    {
        if (array == null) array = Array.Empty<byte>();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }
    public void Write(ZPackage pkg) => Write(pkg == null ? null : pkg.GetArray());

    public ZDOID ReadZDOID() { long u = m_reader.ReadInt64(); uint i = m_reader.ReadUInt32(); return new ZDOID(u, i); }
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public byte ReadByte() => m_reader.ReadByte();
    public char ReadChar() => m_reader.ReadChar();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(); return new Vector3(x, y, z); }
    public Vector2i ReadVector2i() { int x = m_reader.ReadInt32(), y = m_reader.ReadInt32(); return new Vector2i(x, y); }
    public Quaternion ReadQuaternion() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle(); return new Quaternion(x, y, z, w); }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    // Writes one RPC argument by its runtime type (used by ZNetView and ZRoutedRpc).
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case null: throw new ArgumentNullException(nameof(o), "RPC argument is null");
            case ZDOID v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case short v: Write(v); break;
            case ushort v: Write(v); break;
            case byte v: Write(v); break;
            case char v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Vector2i v: Write(v); break;
            case Quaternion v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            default: throw new ArgumentException("Unsupported RPC argument type " + o.GetType());
        }
    }

    // Reads one RPC argument of the given type.
    internal object ReadObject(Type t)
    {
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(short)) return ReadShort();
        if (t == typeof(ushort)) return ReadUShort();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(char)) return ReadChar();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Vector2i)) return ReadVector2i();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        throw new ArgumentException("Unsupported RPC argument type " + t);
    }
}
