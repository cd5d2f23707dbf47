// Stands in for the IVR engine's call results: the Refused outcome and the two refusal results
// that the reports fold into it.
namespace QME.Core.Engine.IVR.BusinessLogic.Calls
{
    public enum Outcome
    {
        Refused
    }

    public enum RefusedReason
    {
        ResourcesExhausted,
        NoBehaviourDefined
    }
}
