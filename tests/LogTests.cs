/*
 * Checks that after Init a Write lands in launcher.log with its arguments formatted; Log stays
 * pointed at the deleted folder afterwards, where writes fail silently.
 */
using System.IO;
using VelbeTo.Core;
using Xunit;

namespace VelbeTo.Tests
{
    public class LogTests
    {
        [Fact]
        public void WriteAppendsALineToLauncherLog()
        {
            string dir = Directory.CreateTempSubdirectory("hegemonya2-").FullName;
            Log.Init(dir);
            Log.Write("deneme {0}", 42);
            Assert.Contains("deneme 42", File.ReadAllText(Path.Combine(dir, "launcher.log")));
            Directory.Delete(dir, recursive: true);
        }
    }
}
