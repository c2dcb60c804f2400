namespace Service.Domain.Entities.Queue
{
    /// <summary>
    /// One route: start, validation and end operation, each naming its queue.
    /// </summary>
    public class WorkFlowOperation
    {
        public int IdWorkFlowOperation { get; set; }
        public ServiceOperation ServiceOperationIni { get; set; }
        public ServiceOperation ServiceOperationVal { get; set; }
        public ServiceOperation ServiceOperationEnd { get; set; }
    }

    public class ServiceOperation
    {
        public int IdServiceOperation { get; set; }
        public bool Activo { get; set; }
        public string Queue { get; set; }
    }
}
