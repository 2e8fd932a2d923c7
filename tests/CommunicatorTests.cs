using RTCommunicatorTLV;
using Xunit;

namespace Tests
{
    public class CommunicatorTests
    {
        [Fact]
        public void Initialize_LoadsTheShippedTable_Once()
        {
            var communicator = new RTCommunicator_TLV();

            Assert.False(communicator.Initialize(null));
            Assert.True(communicator.Initialize(new RecordingProvider()));
            Assert.False(communicator.Initialize(new RecordingProvider()));
        }
    }
}
