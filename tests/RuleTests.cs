using Xunit;

namespace SafePouch.Tests;

public class RuleTests
{
    [Fact]
    public void PouchCapacityKeepsGearSingleAndLimitsStackablesByPortalRule()
    {
        Assert.Equal(1, SlotRules.PouchCapacity(true, 1, 20, 5));
        Assert.Equal(20, SlotRules.PouchCapacity(true, 50, 20, 5));
        Assert.Equal(5, SlotRules.PouchCapacity(false, 50, 20, 5));
    }

    [Fact]
    public void TransferAmountTakesOnlyTheRoomLeftInASlotOfTheSameKind()
    {
        Assert.Equal(20, SlotRules.TransferAmount(false, 20, 0, true, 30, 30));
        Assert.Equal(5, SlotRules.TransferAmount(false, 20, 15, true, 30, 30));
        Assert.Equal(0, SlotRules.TransferAmount(false, 20, 20, true, 30, 30));
        Assert.Equal(0, SlotRules.TransferAmount(false, 20, 3, false, 30, 30));
    }
}
