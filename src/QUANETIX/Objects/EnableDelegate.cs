/*
 * Callback that returns a bool for a given function name and value name.
 */
namespace QUANETIX.Objects
{
    public delegate bool EnableDelegate(string functionName, string valueName);
}
