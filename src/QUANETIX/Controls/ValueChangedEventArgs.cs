/*
 * Carries the new threshold value with Ramp's ValueChanged event.
 */
using System.Windows;

namespace QUANETIX.Controls
{
    internal class ValueChangedEventArgs : RoutedEventArgs
    {
        public double Value { get; set; }
    }
}
