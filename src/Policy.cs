/*
 * Holds validated pouch settings: slot count 1–28, weight percent 0–100, regular and
 * portal-restricted stack limits 1–99999, and whether portal blocking applies.
 */
using System;

namespace SafePouch;

internal readonly struct PouchPolicy
{
    internal const int Protocol = 3;
    internal int Slots { get; }
    internal int WeightPercent { get; }
    internal int RegularStackLimit { get; }
    internal int PortalRestrictedStackLimit { get; }
    internal bool BlockPortalWithRestrictedItems { get; }
    /// <summary>
    /// Defaults give 99999 for regular stacks and 1 for portal-restricted stacks.
    /// </summary>
    internal PouchPolicy(int slots, int weightPercent, int regularStackLimit = 99999, int portalRestrictedStackLimit = 1, bool blockPortalWithRestrictedItems = false)
    {
        // Out-of-range values throw rather than being clamped, so any constructed instance holds
        // in-range settings.
        if (slots is < 1 or > 28 || weightPercent is < 0 or > 100) throw new ArgumentOutOfRangeException("slots", "Invalid pouch settings.");
        if (regularStackLimit is < 1 or > 99999 || portalRestrictedStackLimit is < 1 or > 99999) throw new ArgumentOutOfRangeException("regularStackLimit", "Invalid pouch stack limits.");
        Slots = slots; WeightPercent = weightPercent; RegularStackLimit = regularStackLimit; PortalRestrictedStackLimit = portalRestrictedStackLimit; BlockPortalWithRestrictedItems = blockPortalWithRestrictedItems;
    }
}
