/*
 * Internal contract for controls that expose a settable WPF ICommand.
 */
using System.Windows.Input;

namespace QUANETIX.Controls
{
    internal interface ICommandSource
    {
        ICommand Command { get; set; }
    }
}
