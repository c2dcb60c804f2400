namespace Service.DataAccess
{
    /// <summary>
    /// Data access handle that TestDataAccess creates.
    /// </summary>
    public class DataObject
    {
    }
}
