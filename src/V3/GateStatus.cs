/*
 * Approval gate stages, running from draft through to approved for delivery.
 */
namespace SelteRio.V3
{
    public enum GateStatus { Draft, Prepared, Checked, AwaitingMohammed, ApprovedForDelivery }
}
