/*
 * Runs Program.Main with the self-check switch into a temporary file, and saves and reloads a
 * Profile through its file in the user's folder. Each test cleans up in finally, so a failed
 * assertion still deletes the temporary file and restores the user's profile.
 */
using System.IO;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class StartTests
    {
        [Fact]
        public void SelfCheckSwitchWritesItsFile()
        {
            string file = Path.GetTempFileName();
            try
            {
                Program.Main(new[] { "--selfcheck", file });
                // The self-check writes the worked chart's pillars beside the expected ones, the
                // same 丙辰 乙未 甲午 甲子 that ChinaTests checks.
                Assert.Contains("pillars 丙辰 乙未 甲午 甲子 (expected 丙辰 乙未 甲午 甲子)", File.ReadAllText(file));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ProfileKeepsLineBreaksAndEqualsSignsBetweenSessions()
        {
            // The profile lives in the user's folder; whatever was there is put back afterwards.
            string file = Path.Combine(Profile.Folder, "profile.txt");
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                var p = new Profile();
                // A line break and an "=" inside a value must come back unchanged after Save and
                // Load.
                p["question"] = "Will it rain?\nAnd when?";
                p["name"] = "a=b";
                p.Save();

                Profile q = Profile.Load();
                Assert.Equal("Will it rain?\nAnd when?", q["question"]);
                Assert.Equal("a=b", q["name"]);
            }
            finally
            {
                // If there was no profile before, the one this test wrote is removed.
                if (before != null) File.WriteAllText(file, before);
                else File.Delete(file);
            }
        }
    }
}
