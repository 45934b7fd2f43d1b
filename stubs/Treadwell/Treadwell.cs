// Stand-in for the Treadwell plug-in (com.jstack424.treadwell): the plug-in, its road module with
// the terrain brushes it resizes, and the radius chosen for each kind of brush.
using System.Collections.Generic;
using BepInEx;
using Treadwell.Core;

namespace Treadwell
{
    [BepInPlugin("com.jstack424.treadwell", "Treadwell", "1.0.1")]
    public class TreadwellPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            RoadFeatureModule._activeModule = new RoadFeatureModule();
        }
    }

    public class RoadFeatureModule
    {
        internal static RoadFeatureModule _activeModule;
        private readonly Dictionary<Piece, TerrainBrushBinding> _terrainBrushes = new();
        private readonly Dictionary<TerrainBrushKind, TerrainRadiusSelection> _terrainRadii = new();

        public static RoadFeatureModule Active => _activeModule;

        /// <summary>Binds a hoe piece's terrain op to a brush kind, keeping the op's own radius as the normal one.</summary>
        public void BindBrush(Piece piece, TerrainBrushKind kind, TerrainOp terrainOp, float vanillaRadius)
        {
            _terrainBrushes[piece] = new TerrainBrushBinding(kind, vanillaRadius, terrainOp);
            if (!_terrainRadii.ContainsKey(kind))
                _terrainRadii[kind] = new TerrainRadiusSelection(vanillaRadius);
        }

        /// <summary>The size the player picks for a kind of brush.</summary>
        public void SelectRadius(TerrainBrushKind kind, float radius)
        {
            _terrainRadii[kind] = new TerrainRadiusSelection(radius);
        }

        public void Clear()
        {
            _terrainBrushes.Clear();
            _terrainRadii.Clear();
        }

        internal sealed class TerrainBrushBinding
        {
            internal TerrainBrushBinding(TerrainBrushKind kind, float vanillaRadius, TerrainOp terrainOp)
            {
                Kind = kind;
                VanillaRadius = vanillaRadius;
                TerrainOp = terrainOp;
            }

            public TerrainBrushKind Kind { get; }
            public float VanillaRadius { get; }
            public TerrainOp TerrainOp { get; }
        }
    }
}

namespace Treadwell.Core
{
    public enum TerrainBrushKind
    {
        Level,
        Raise,
        Path,
        Cultivate
    }

    public sealed class TerrainRadiusSelection
    {
        public TerrainRadiusSelection(float radius) => Radius = radius;

        public float Radius { get; }
    }
}
