using Service.Mongo.Settings;
using System;

namespace Service.Mongo.Model
{
  /// <summary>
  /// Scheduled task of an agent (mask).
  /// </summary>
  public class SchedulerRpa : Document
  {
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
    /// <summary>
    /// This is text, while SchedulerHistory.dateHour is a DateTime, so copying a task's time into
    /// its history needs a parse.
    /// </summary>
    public string dateHour { get; set; }
    public int value { get; set; }
    public int intentos { get; set; }
    public int timerepeat { get; set; }
  }

  /// <summary>
  /// One run of a scheduled task.
  /// </summary>
  public class SchedulerHistory : Document
  {
    /// <summary>
    /// FindByIdAsync turns this text into an ObjectId, so it must be 24 hex digits or that
    /// constructor throws.
    /// </summary>
    public string idScheduler { get; set; }
    public string mask { get; set; }
    public string novelty { get; set; }
    public string typeEj { get; set; }
    public string file { get; set; }
    public string expr { get; set; }
    public DateTime dateHour { get; set; }
  }
}
