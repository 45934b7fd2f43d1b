// Stand-in for the game (assembly_valheim): remote calls on one connection; an invoked call goes over a socket
// that has another end, and otherwise to the handler registered here.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Delegate> m_functions = new();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = f;

    public void Register(string name, Action<ZRpc> f) => Add(name, f);

    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f);

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, f);

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int value: pkg.Write(value); break;
                case uint value: pkg.Write(value); break;
                case long value: pkg.Write(value); break;
                case float value: pkg.Write(value); break;
                case double value: pkg.Write(value); break;
                case bool value: pkg.Write(value); break;
                case byte value: pkg.Write(value); break;
                case string value: pkg.Write(value); break;
                case byte[] value: pkg.Write(value); break;
                case ZDOID value: pkg.Write(value); break;
                case Vector3 value: pkg.Write(value); break;
                case Quaternion value: pkg.Write(value); break;
                case ZPackage value: pkg.Write(value); break;
                case HitData value: value.Serialize(ref pkg); break;
                default: throw new ArgumentException("Can't serialize " + parameter?.GetType());
            }
        }
    }

    public static object[] Deserialize(object sender, ParameterInfo[] types, ZPackage pkg)
    {
        object[] values = new object[types.Length];
        values[0] = sender;
        for (int i = 1; i < types.Length; i++)
        {
            Type type = types[i].ParameterType;
            values[i] = type == typeof(int) ? pkg.ReadInt() : type == typeof(uint) ? pkg.ReadUInt() : type == typeof(long) ? pkg.ReadLong() :
                type == typeof(float) ? pkg.ReadSingle() : type == typeof(double) ? pkg.ReadDouble() : type == typeof(bool) ? pkg.ReadBool() :
                type == typeof(byte) ? pkg.ReadByte() : type == typeof(string) ? pkg.ReadString() : type == typeof(byte[]) ? pkg.ReadByteArray() :
                type == typeof(ZDOID) ? pkg.ReadZDOID() : type == typeof(Vector3) ? pkg.ReadVector3() : type == typeof(Quaternion) ? pkg.ReadQuaternion() :
                type == typeof(ZPackage) ? pkg.ReadPackage() : type == typeof(HitData) ? ReadHit(pkg) : throw new ArgumentException("Can't deserialize " + type);
        }
        return values;
    }

    private static HitData ReadHit(ZPackage pkg)
    {
        HitData hit = new HitData();
        hit.Deserialize(ref pkg);
        return hit;
    }

    public void Invoke(string method, params object[] parameters)
    {
        bool here = m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f);
        // Unlike the game, whose Invoke only sends over the socket, this stub runs this
        // connection's own handler when there is no socket or the socket does not accept the call;
        // with neither a handler nor a socket, the call is dropped.
        if (!here && m_socket == null) return;
        ZPackage pkg = new ZPackage();
        Serialize(parameters, ref pkg);
        ZPackage wire = new ZPackage();
        wire.Write(method.GetStableHashCode());
        wire.Write(pkg);
        if (m_socket != null && m_socket.Send(wire) || !here) return;
        pkg.SetPos(0);
        f.DynamicInvoke(Deserialize(this, f.Method.GetParameters(), pkg));
    }

    // Handles the calls that arrived from the other end.
    public void Update(float dt)
    {
        ZPackage wire;
        // dt is ignored here; the game's Update also uses it for pings and connection timeouts.
        while (m_socket != null && m_socket.IsConnected() && (wire = m_socket.Recv()) != null)
        {
            wire.SetPos(0);
            int hash = wire.ReadInt();
            ZPackage pkg = wire.ReadPackage();
            if (m_functions.TryGetValue(hash, out Delegate f)) f.DynamicInvoke(Deserialize(this, f.Method.GetParameters(), pkg));
        }
    }
}
