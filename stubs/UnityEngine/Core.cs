// Stand-in for Unity (UnityEngine): the core object model.
namespace UnityEngine
{
    public class Object
    {
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
    }

    public class Transform : Component
    {
    }

    public struct Vector2
    {
    }

    public struct Vector3
    {
    }

    public struct Quaternion
    {
    }

    public struct Color
    {
    }
}
