/*
 * Internal rule that computes a Surcharge from a cart and reports its name.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    internal interface ISurchargeRule
    {
        Surcharge Apply(BLShoppingCart cart);
        string RuleName { get; }
    }
}
