/*
 * Service control whose disabled names are can and service.
 */
namespace QUANETIX.Controls
{
    class UserFlowControl : ServiceControl
    {
        protected override string[] disabled => ["can", "service"];
    }
}
