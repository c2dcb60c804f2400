using Service.Domain.Entities.Queue;
using Service.Domain.Entities.Queue.Routing;

namespace Service.Business.Services.ServicesPartial
{
    /// <summary>
    /// Has no members, so it offers no bulk-upload behaviour yet.
    /// </summary>
    public class CargueMasivoMs
    {
    }

}
