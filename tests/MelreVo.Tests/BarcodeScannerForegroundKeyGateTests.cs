using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class BarcodeScannerForegroundKeyGateTests
{
    [Fact]
    public void OnlyTheScannersOwnForegroundKeysAreSwallowedInOrderAndWhileFresh()
    {
        var gate = new BarcodeScannerForegroundKeyGate();
        gate.Record(0x31, 1000, isForeground: true);
        gate.Record(0xA0, 1001, isForeground: true);
        gate.Record(0x32, 1002, isForeground: false);

        // A key the scanner did not send, or sent out of order, reaches the focused control.
        Assert.False(gate.TryConsume(0x41, 1010));
        Assert.False(gate.TryConsume(0x10, 1010));
        // Its keys are claimed once each, in order, a left Shift standing for Shift.
        Assert.True(gate.TryConsume(0x31, 1010));
        Assert.True(gate.TryConsume(0x10, 1010));
        Assert.False(gate.TryConsume(0x31, 1010));
        // A background key was never typed into the window, and a late claim finds nothing.
        Assert.False(gate.TryConsume(0x32, 1010));
        gate.Record(0x33, 2000, isForeground: true);
        Assert.False(gate.TryConsume(0x33, 2501));
    }
}
