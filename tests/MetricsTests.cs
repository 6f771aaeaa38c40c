using Evritor.WESU;

namespace Tests;

// Job 10, the part that runs without kernel32: masking the reported numbers.
public class MetricsTests
{
    [Fact]
    public void AnonymiseNumber_MasksTheLowDigits_ByTheNumbersSize()
    {
        var metrics = new WESUSystemMetrics();

        Assert.Equal(0x12000u, metrics.AnonymiseNumber(0x12345u));
        Assert.Equal(0x12340000u, metrics.AnonymiseNumber(0x12345678u));
        Assert.Equal(0x1230UL, metrics.AnonymiseNumber(0x1234UL));
        Assert.Equal(0x3FA000000UL, metrics.AnonymiseNumber(0x3FA3B4C5DUL));
    }
}
