/*
 * Parameter object that carries only an operation identifier as an IParameter.
 */
using Service.Orchestrator.Generic;

namespace Service.Orchestrator.Class
{
    public class ParamOrchestatror : IParameter
    {
        public int IdOperation { get; set; }
    }
}
