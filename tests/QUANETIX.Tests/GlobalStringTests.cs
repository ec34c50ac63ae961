/*
 * Checks GlobalString.Format on several templates: a registered static function, a local value
 * with a format string, a local delegate that calls Format again, bracket escapes and an unknown
 * name.
 */
using UtilsLib;
using Xunit;

namespace QUANETIX.Tests
{
    public class GlobalStringTests
    {
        static string Join_StringFunction(IList<string> par) => string.Join("+", par);

        [Fact]
        public void FormatExpandsFunctionsLocalValuesAndNesting()
        {
            // Registration is by type and method name, and templates call the method as $Join.
            GlobalString.AddStringFunction(typeof(GlobalStringTests), nameof(Join_StringFunction), "Join");
            var local = new Dictionary<string, object>
            {
                ["Price"] = 3.14159,
                ["Inner"] = (GlobalString.StringFunction)(par => GlobalString.Format("[$Join " + string.Join(" ", par) + "]")),
            };

            Assert.Equal("<a+b c>", GlobalString.Format("<[$Join a 'b c']>"));
            // Doubled brackets give literal ones, so a]]b becomes the argument a]b.
            Assert.Equal("a]b+c+]", GlobalString.Format("[$Join a]]b 'c']]]"));
            Assert.Equal("p=3.14", GlobalString.Format("p=[$Price:F2]", local));
            Assert.Equal("[$Join x] y", GlobalString.Format("[[$Join x] [$Join y]"));
            Assert.Equal("(a+b)", GlobalString.Format("([$Inner a b])", local));
            Assert.Equal("", GlobalString.Format("[$Unknown a]"));
        }
    }
}
