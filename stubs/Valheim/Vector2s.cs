// Stand-in for the game (assembly_valheim): a pair of shorts, such as a zone.
public struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";

    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;

    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);

    public override bool Equals(object obj) => obj is Vector2s other && this == other;

    public override int GetHashCode() => x * 397 ^ y;
}
