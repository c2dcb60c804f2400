namespace Service.Domain.Entities.Queue
{
    /// <summary>
    /// Message that travels on the queues, serialized as JSON.
    /// </summary>
    public class EventBusiness
    {
        public int IdOperation { get; set; }
        public int IdUser { get; set; }
        public string Data { get; set; }
    }
}
