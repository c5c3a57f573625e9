/*
 * Calls SlotRules, PouchSave and PouchPolicy directly, with no World, to check their numbers and
 * the inputs they reject.
 */
using System;
using Xunit;

namespace SafePouch.Tests;

public class RuleTests
{
    [Fact]
    public void PouchCapacityKeepsGearSingleAndLimitsStackablesByPortalRule()
    {
        // A max stack of 1 forces capacity 1; otherwise the portal rule picks the regular 20 or
        // the restricted 5.
        Assert.Equal(1, SlotRules.PouchCapacity(true, 1, 20, 5));
        Assert.Equal(20, SlotRules.PouchCapacity(true, 50, 20, 5));
        Assert.Equal(5, SlotRules.PouchCapacity(false, 50, 20, 5));
    }

    [Fact]
    public void TransferAmountTakesOnlyTheRoomLeftInASlotOfTheSameKind()
    {
        Assert.Equal(20, SlotRules.TransferAmount(false, 20, 0, true, 30, 30));
        // Partly full slot: min(min(30, 30), 20 - 15) = 5; a full slot or a different item type
        // gives 0.
        Assert.Equal(5, SlotRules.TransferAmount(false, 20, 15, true, 30, 30));
        Assert.Equal(0, SlotRules.TransferAmount(false, 20, 20, true, 30, 30));
        Assert.Equal(0, SlotRules.TransferAmount(false, 20, 3, false, 30, 30));
    }

    [Fact]
    public void PouchSaveRefusesBadFormatsAndCounts()
    {
        // Rejected: an unknown "v4" header, a "v2" header with two numbers instead of four, a
        // count of 100000, and 29 slots to encode.
        Assert.Throws<FormatException>(() => PouchSave.Decode("v4|1|x"));
        Assert.Throws<FormatException>(() => PouchSave.Decode("v2|1,2|x"));
        Assert.Throws<FormatException>(() => PouchSave.Decode("v3|100000|x"));
        Assert.Throws<FormatException>(() => PouchSave.Encode(new int[29], "x"));
    }

    [Fact]
    public void PouchPolicyRefusesOutOfRangeSettings()
    {
        // 29 slots and a third argument of 0 are both out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PouchPolicy(29, 100));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PouchPolicy(4, 100, 0));
    }
}
