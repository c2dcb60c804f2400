/*
 * Declares an empty class that holds no state and has no behaviour.
 */
using Service.Domain.Entities.Queue;

namespace Service.Business.Services.ServicesPartial
{
    public class CargueMasivoMs
    {
    }

}
