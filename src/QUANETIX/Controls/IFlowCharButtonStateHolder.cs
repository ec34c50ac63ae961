/*
 * Exposes the FlowCharButtonCommonState held by an implementing object.
 */
namespace QUANETIX.Controls
{
    public interface IFlowCharButtonStateHolder
    {
        FlowCharButtonCommonState FlowCharButtonState { get; }
    }
}
