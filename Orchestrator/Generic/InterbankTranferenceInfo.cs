/*
 * Parameter with three flags that mark the internal debit, interbank credit and commission steps
 * as done.
 */
namespace Service.Orchestrator.Generic
{
    public class InterbankTranferenceInfo : IParameter
    {
        public bool InternalDebitDone { get; set; }
        public bool InterbankCreditDone { get; set; }
        public bool CommissionDone { get; set; }
    }
}
