namespace Service.Orchestrator.Generic
{
    /// <summary>
    /// Marker for the parameters that operations carry.
    /// </summary>
    public interface IParameter
    {
    }
}
