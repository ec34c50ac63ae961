/*
 * ServiceControl variant that hides images tagged "nocan" or "user", so only the service,can
 * picture stays visible.
 */
using QUANETIX.Objects;
using System.Windows;
using System.Windows.Controls;

namespace QUANETIX.Controls
{
    internal class ServiceCanFlowControl : ServiceControl
    {
        protected override string[] disabled
        {
            get
            {
                return new string[] { "nocan", "user" };
            }
        }
    }
}
