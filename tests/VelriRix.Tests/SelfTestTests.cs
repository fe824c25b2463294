using System.IO;
using VelriRix.Business.Brirador;
using Xunit;
using Xunit.Abstractions;

namespace VelriRix.Tests
{
    // C2: --selftest runs every check of AgentSelfTest against the program's own classes. It swaps the
    // recipe guard's settings and holds the AutoCount lock for a while, so it runs with nothing beside it.
    [Collection("VelriRix.exe folder")]
    public class SelfTestTests
    {
        readonly ITestOutputHelper output;

        public SelfTestTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            // As Program.Main does before any mode runs.
            MailboxClient.ConfigureProcess();
            var writer = new StringWriter();
            var exit = AgentSelfTest.Run(writer);
            var text = writer.ToString();
            if (exit != 0) output.WriteLine(text);
            Assert.True(exit == 0, text);
            Assert.Contains("SELFTEST PASSED", text);
            Assert.DoesNotContain("FAIL ", text);
        }
    }
}
