namespace AnalyticalVolumes.Interfaces
{
    /// <summary>
    /// Shared base of the space detection and thermal zoning algorithm interfaces.
    /// </summary>
    public interface IAlgorithm
    {
        // Well-known algorithm name.
        string Name { get; }

        // The Statistics object to be used by the algorithm.
        IStatistics Statistics { get; set; }




    }
}
