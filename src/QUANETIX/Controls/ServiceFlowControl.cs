/*
 * A ServiceControl subclass with no overrides, so the default disabled list applies.
 */
namespace QUANETIX.Controls
{
    public class ServiceFlowControl : ServiceControl
    {
    }
}
