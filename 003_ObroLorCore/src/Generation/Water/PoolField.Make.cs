/*
 * The half of PoolField that draws one cell's pool. Every quantity has its own draw on the cell.
 * The presence draw is held first against the largest pool share any biome has, so most empty
 * cells cost one hash, and then against the share of the wet ground the centre actually stands
 * on. The centre is kept a whole pool and mud rim inside the cell, the rim is sampled in the
 * eight compass directions, and the water stands the freeboard below the rim's lowest point.
 */
namespace ObroLor.Core.Generation.Water;

public sealed partial class PoolField
{
    /// <summary>Draws the pool of one cell, or <see langword="null"/> when the cell holds none.</summary>
    private Pool? Make(long cellX, long cellZ)
    {
        var presence = Draw(cellX, cellZ, DrawPresence);
        if (presence >= MaxShare())
        {
            return null;
        }

        // The pool and its mud rim stay inside the cell, so no pool reaches its neighbours.
        var margin = _rules.RadiusMax + _rules.MudRim;
        var span = _rules.CellSize - 2.0 * margin;
        var x = cellX * _rules.CellSize + margin + span * Draw(cellX, cellZ, DrawOffsetX);
        var z = cellZ * _rules.CellSize + margin + span * Draw(cellX, cellZ, DrawOffsetZ);

        // The wet ground's own share at the centre: each biome's pool share, by its weight there.
        Span<double> weights = stackalloc double[_biomes.Set.Count];
        _biomes.Weights(x, z, weights);
        var share = 0.0;
        for (var i = 0; i < weights.Length; i++)
        {
            if (weights[i] > 0.0)
            {
                share += weights[i] * _biomes.Set.Built(_biomes.Set.ShownIndex(i)).WetGround.Pools;
            }
        }

        if (presence >= share)
        {
            return null;
        }

        var radius = GenMath.Lerp(_rules.RadiusMin, _rules.RadiusMax, Draw(cellX, cellZ, DrawRadius));
        if (_nearWater(x, z, radius + _rules.MudRim))
        {
            return null;
        }

        // The rim decides the level: water fills to just below its lowest point, and a rim that
        // climbs too far round the pool is a slope, not a hollow.
        var low = double.MaxValue;
        var high = double.MinValue;
        for (var i = 0; i < RimPoints; i++)
        {
            var rim = _terrain.Height(x + Rim[i].X * radius, z + Rim[i].Z * radius);
            low = Math.Min(low, rim);
            high = Math.Max(high, rim);
        }

        if (high - low > _rules.MaxRimRise)
        {
            return null;
        }

        var depth = GenMath.Lerp(_rules.DepthMin, _rules.DepthMax, Draw(cellX, cellZ, DrawDepth));
        var deep = Draw(cellX, cellZ, DrawDeep) < _rules.DeepChance;
        return new Pool(cellX, cellZ, x, z, radius, low - Freeboard, depth,
            deep ? radius * _rules.DeepShare : 0.0, deep ? _rules.DeepDepth : 0.0);
    }
}
