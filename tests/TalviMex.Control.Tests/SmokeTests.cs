using Xunit;

namespace TalviMex.Control.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void LibraryLoads()
        {
            Assert.Equal("TalviMex.Control", typeof(TalviMex.Control.Worksheet).Assembly.GetName().Name);
        }
    }
}
