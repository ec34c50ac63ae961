/*
 * Settings shared by printed reports: the font of the page header and footer.
 */
namespace QUANETIX.Objects;

using System.Windows.Media;

static class Print
{
    public static FontFamily Font = new FontFamily("Arial");
}
