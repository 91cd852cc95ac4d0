using Valvalix.HardwareAPI.Protocol;
using Xunit;
using Assert = Xunit.Assert;

namespace Valvalix.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void ByteLength()
        {
            Assert.Equal(2u, MessageDataType.UINT_16.ByteLength());
        }
    }
}
