/*
 * Handler signature for value changes, carrying ValueChangedEventArgs.
 */
namespace QUANETIX.Controls
{
    delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs e);

}
