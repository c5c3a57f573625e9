namespace SafePouch;

// How much a pouch slot holds and how much of a moved stack goes into a slot.
internal static class SlotRules
{
    internal static int PouchCapacity(bool teleportable, int maxStackSize, int regularLimit, int restrictedLimit) =>
        maxStackSize <= 1 ? 1 : teleportable ? regularLimit : restrictedLimit;

    internal static int TransferAmount(bool locked, int capacity, int occupiedStack, bool sameType, int itemStack, int requested) =>
        locked || !sameType ? 0 :
        System.Math.Max(0, System.Math.Min(System.Math.Min(requested, itemStack), capacity - occupiedStack));
}
