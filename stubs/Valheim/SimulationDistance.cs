// Stand-in for the game (assembly_valheim): how many zones around a player are simulated and loaded.
public struct SimulationDistance
{
    public SimulationDistance(int nearSimulationDistance, int outerDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        TotalSimulationDistance = nearSimulationDistance + outerDistance;
        IsClassic = isClassic;
    }

    public int NearSimulationDistance { get; }

    public int TotalSimulationDistance { get; }

    public bool IsClassic { get; }

    public static SimulationDistance GetSimulationDistance(int level) => new SimulationDistance(level, 2, false);

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(NearSimulationDistance);
        pkg.Write(TotalSimulationDistance - NearSimulationDistance);
        pkg.Write(IsClassic);
    }

    public static SimulationDistance Deserialize(ref ZPackage pkg) => new SimulationDistance(pkg.ReadInt(), pkg.ReadInt(), pkg.ReadBool());
}
