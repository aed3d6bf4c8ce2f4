namespace FenriTra.App.Tests;

public class SmokeTests
{
    [Fact]
    public void Loads() => Assert.NotNull(new TestLogger());
}
