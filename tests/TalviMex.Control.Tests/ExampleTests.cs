using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TalviMex.Control.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ScriptDefinesEvaluatesSavesAndOpensAgain()
        {
            string file = Path.Combine(Path.GetTempPath(), "example-" + System.Guid.NewGuid().ToString("N") + ".tmx");
            string script = string.Join("\n",
                "click 20 20", "type x:2", "key Enter",
                "click 20 80", "type x+3=", "key Enter", "evaluate", "list",
                "save " + file, "clear", "list", "open " + file, "evaluate", "list");
            // DataFiles lists the file plug-ins once, on first use; an earlier test may have made
            // that list before the example registered its plug-in, so it is dropped.
            typeof(DataFiles).GetField("handleFileTypesPlugins", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            var output = new StringWriter();
            try
            {
                TalviMex.Example.Program.Run(new StringReader(script), output);
            }
            finally
            {
                File.Delete(file);
            }

            // Each "list" starts with "N region(s)"; a failing step prints "line N: ...".
            string text = output.ToString().Replace("\r", "");
            Assert.DoesNotMatch(@"(?m)^line \d+:", text);
            string[] lists = Regex.Split(text.Trim(), @"(?m)^(?=\d+ region\(s\))").Where(s => s.Length > 0).ToArray();
            Assert.Equal(3, lists.Length);
            Assert.StartsWith("2 region(s)", lists[0]);
            Assert.Contains("x:2", lists[0]);
            Assert.Matches(@"x\+3=5.* answer 5\n", lists[0]);
            Assert.DoesNotContain("| error", lists[0]);
            Assert.StartsWith("0 region(s)", lists[1]);
            // The regions are listed the same (the header line also shows the pointer).
            Assert.Equal(lists[0].Substring(lists[0].IndexOf('\n')).Trim(), lists[2].Substring(lists[2].IndexOf('\n')).Trim());
        }
    }
}
