using System;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
namespace CMemberCash.Tests
{
    public class ProbeTests
    {
        private readonly ITestOutputHelper _out;
        public ProbeTests(ITestOutputHelper o) { _out = o; }
        [Fact]
        public void Probe()
        {
            _out.WriteLine("startup=" + Application.StartupPath + " base=" + AppDomain.CurrentDomain.BaseDirectory + " entry=" + System.Reflection.Assembly.GetEntryAssembly() + " cfg=" + AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            _out.WriteLine("home=" + CommFun.Instance().GetConfig("HomeUrl"));
            Assert.True(false, "probe");
        }
    }
}
