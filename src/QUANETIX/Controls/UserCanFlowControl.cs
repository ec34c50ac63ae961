/*
 * Service control whose disabled names are nocan and service.
 */
using PRM9_mobile.Objects;

namespace QUANETIX.Controls
{
    class UserCanFlowControl : ServiceControl
    {
        protected override string[] disabled => ["nocan", "service"];
    }
}
