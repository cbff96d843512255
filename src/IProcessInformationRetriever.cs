namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// The plug-in's surface that its host calls.
    /// </summary>
    public interface IProcessInformationRetriever
    {
        void Activate();

        void Deactivate();

        List<Datatypes.ProcessInformation> GetAllProcessInformation();

        void ResetNetworkCounterData();
    }
}
