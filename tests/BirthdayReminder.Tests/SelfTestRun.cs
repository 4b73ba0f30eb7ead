/*
 * Runs the built-in self-test into a unique temp file and fails with that file's FAIL lines when
 * the exit code is not 0. The file is deleted either way.
 */
using BirthdayReminder;
using Xunit;

namespace BirthdayReminder.Tests;

public class SelfTestRun
{
    [Fact]
    public void SelfTestPasses()
    {
        string results = Path.Combine(Path.GetTempPath(), "birthday-selftest-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            int code = SelfTest.Run(results);
            var failures = File.ReadAllLines(results).Where(line => line.StartsWith("FAIL", StringComparison.Ordinal));
            Assert.True(code == 0, string.Join(Environment.NewLine, failures));
        }
        finally { File.Delete(results); }
    }
}
