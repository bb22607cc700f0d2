using System;
using ObroLor.Core.Data;

namespace ObroLor.Core.Creatures.Definitions;

public sealed record BiteChoreography(double LungeRange, double BackOffRange, int CloseMaxTicks, int WindUpTicks, int RecoverTicks, int GapTicks)
{
    public static BiteChoreography Read(DataObject data)
    {
        var bite = new BiteChoreography(
            LungeRange: data.GetDouble("lunge_range", 0.5, 10.0),
            BackOffRange: data.GetDouble("back_off_range", 0.0, 10.0),
            CloseMaxTicks: WolfPackDefinition.Ticks(data.GetDouble("close_max_seconds", 0.1, 30.0)),
            WindUpTicks: WolfPackDefinition.Ticks(data.GetDouble("wind_up_seconds", 0.0, 5.0)),
            RecoverTicks: WolfPackDefinition.Ticks(data.GetDouble("recover_seconds", 0.0, 10.0)),
            GapTicks: WolfPackDefinition.Ticks(data.GetDouble("gap_seconds", 0.0, 10.0)));
        if (bite.BackOffRange >= bite.LungeRange) throw data.Error("back_off_range", "must be less than lunge_range");
        return bite;
    }
}

public sealed record FeintDefinition(int CheckTicks, double Chance, int Ticks)
{
    public static FeintDefinition Read(DataObject data) => new(
        Math.Max(WolfPackDefinition.Ticks(data.GetDouble("check_seconds", 0.05, 60.0)), 1),
        data.GetDouble("chance", 0.0, 1.0),
        Math.Max(WolfPackDefinition.Ticks(data.GetDouble("seconds", 0.1, 10.0)), 2));
}

public sealed record DenRestDefinition(double Chance, int Ticks)
{
    public static DenRestDefinition Read(DataObject data) => new(
        data.GetDouble("chance", 0.0, 1.0),
        WolfPackDefinition.Ticks(data.GetDouble("seconds", 0.0, 600.0)));
}
