namespace Service.Domain.Entities.Socket
{
    /// <summary>
    /// Task as the clients send and read it: the id plus the fields of SchedulerRpa.
    /// </summary>
    public class Scheduler
    {
        public string id { get; set; }
        public string labelDes { get; set; }
        public string mask { get; set; }
        public string dervice { get; set; }
        public string param { get; set; }
        public string file { get; set; }
        public string func { get; set; }
        public string typeEj { get; set; }
        public string expr { get; set; }
        public int rept { get; set; }
        public int enable { get; set; }
        public string dateHour { get; set; }
        public int value { get; set; }
        public int intentos { get; set; }
        public int timerepeat { get; set; }
    }
}
