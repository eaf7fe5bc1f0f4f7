using At.Dorsazo.WinSight.Export;

namespace WinSight.Tests;

public class AtomicFileTests
{
    [Fact]
    public void Placeholder() => Assert.NotNull(typeof(AtomicFile));
}
