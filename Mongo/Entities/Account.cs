namespace Service.Mongo.Entities
{
    /// <summary>
    /// Account that BaseController reads from HttpContext.Items["Account"].
    /// </summary>
    public class Account
    {
    }
}
