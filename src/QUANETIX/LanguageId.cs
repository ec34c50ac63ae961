/*
 * A plain pair of strings, an Id and a display Name, for one language.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CML;

namespace QUANETIX
{
    public struct LanguageId
    {
        public string Id;
        public string Name;
    }
}
