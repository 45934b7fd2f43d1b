// Stand-in for the game (assembly_valheim): an integer pair, such as a grid position.
public struct Vector2i
{
    public static readonly Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;

    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);

    public override bool Equals(object obj) => obj is Vector2i other && this == other;

    public override int GetHashCode() => x * 397 ^ y;
}
