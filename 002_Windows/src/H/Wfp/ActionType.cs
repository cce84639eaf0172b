/*
 * Integer codes for filter outcomes: none, block, permit, and callout variants.
 */
namespace H.Wfp
{
    public enum ActionType
    {
        None = 0,
        NoneNoMatch = 1,
        Block = 2,
        Permit = 3,
        CalloutTerminating = 4,
        CalloutInspection = 5,
        CalloutUnknown = 6
    }
}
