using System;
using Microsoft.Win32;
using Xunit;

namespace norsaRen.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void ParseParametersSetsNamedOptionAndSkipsUnknownName()
        {
            Options.parseParameters(new[] { "SipUser=alice", "/DisconnectOnLock", "/NoSuchOption", "SipPort=5080" });

            Assert.Equal("alice", Options.SipUser);
            Assert.True(Options.DisconnectOnLock);
            Assert.Equal("5080", Options.SipPort);
        }
    }
}
