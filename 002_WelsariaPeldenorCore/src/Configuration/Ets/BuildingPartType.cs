namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// Kind of a building part of the ETS project
    /// </summary>
    public enum BuildingPartType
    {
        Building,
        Floor,
        Zone,
        Room
    }
}
