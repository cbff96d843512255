/*
 * Holds one process's entry in a snapshot: its ID and name, its image path and file version texts,
 * and its CPU, timing, memory pool, working set, I/O rate and network figures. A figure that could
 * not be read stays null.
 */
namespace Torritix.TechHub.Plugins.Datatypes
{
    /// <summary>
    /// One process in a snapshot. A figure that could not be read is null.
    /// </summary>
    public class ProcessInformation
    {
        public uint ProcessId { get; set; }
        public string Name { get; set; }
        public string ModulePath { get; set; }
        public string ProductVersion { get; set; }
        public string FileDescription { get; set; }
        public string FileVersion { get; set; }
        public string ProductName { get; set; }
        public float? ProcessorTimeInSeconds { get; set; }
        public float? ElapsedTimeInSeconds { get; set; }
        public float? DataBytesPerSec { get; set; }
        public ulong? PagedPoolBytes { get; set; }
        public ulong? PoolNonpagedBytes { get; set; }
        public ulong? WorkingSetPrivateInBytes { get; set; }
        /// <summary>
        /// The two network totals come from network events rather than being read per process. They
        /// stay null where nothing was received or sent since the previous snapshot.
        /// </summary>
        public ulong? NetworkReceivedTotalInBytes { get; set; }
        public ulong? NetworkSentTotalInBytes { get; set; }
        public float? SamplingIntervalInSeconds { get; set; }
    }
}
