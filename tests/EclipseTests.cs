// The rules the sky light rests on: how much of the sun a body covers.
using NaturalLight;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NaturalLight.Tests
{
    public class EclipseTests
    {
        [Fact]
        public void SharedCoversByAreaInsidePartlyAndClear()
        {
            // A body of half the sun's radius wholly inside its disc covers a quarter; a larger one all.
            Assert.Equal(0.25f, Eclipse.Shared(1, 0.5, 0.2), 4);
            Assert.Equal(1f, Eclipse.Shared(1, 2, 0.5), 4);
            // Two equal discs a radius apart overlap by the lens 2/3 - sqrt(3)/(2 pi) of the disc.
            Assert.Equal(0.391f, Eclipse.Shared(1, 1, 1), 3);
            // Clear of each other: nothing covered.
            Assert.Equal(0f, Eclipse.Shared(1, 0.5, 1.6));
        }
    }
}
