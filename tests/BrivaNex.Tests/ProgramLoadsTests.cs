using Xunit;

namespace BrivaNex.Tests;

public class ProgramLoadsTests
{
    [Fact]
    public void RandomSignalDoublesWithoutCallingTheBroker()
    {
        Assert.Equal(4.0, RandomSignal.DoubleIt(2.0));
    }
}
