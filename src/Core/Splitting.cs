/*
 * Turns held modifier keys, a dragged stack and a destination grid into a SplitPlan. KindFor and
 * ForDrop pick the kind, and a plain drop becomes a join attempt. Plan, PlanJoin and
 * PlanRightClick then check the grid's own rules, free cells, the stack being hit and the stack
 * limit. Units settles the final count. UnitsWeightAllows must run first, because its result is
 * passed in as a cap. MatchOf decides whether two stacks may merge, and the Explain overloads give
 * the player words for refusals and for where an item landed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stacking.Core;

public static class Splitting
{
    /// <summary>
    /// Shift with Ctrl asks for a chosen amount, Shift alone takes half, and Ctrl alone takes one
    /// unit.
    /// </summary>
    public static SplitKind KindFor(bool isShiftHeld, bool isCtrlHeld) => (isShiftHeld, isCtrlHeld) switch
    {
        (true, true) => SplitKind.Choose,
        (true, false) => SplitKind.Half,
        (false, true) => SplitKind.One,
        (false, false) => SplitKind.None,
    };

    /// <summary>
    /// With no modifier held, dropping tries to merge into a matching stack.
    /// </summary>
    public static SplitKind ForDrop(SplitKind heldKeys) => heldKeys == SplitKind.None ? SplitKind.Join : heldKeys;

    /// <summary>
    /// A join can move a stack of one, but a split needs two so that one unit stays behind.
    /// </summary>
    public static int SmallestStack(SplitKind kind) => kind == SplitKind.Join ? 1 : 2;

    public static int UnitsWeightAllows(bool isSameBag, bool checksWeight, float maxWeight,
        float currentWeight, float unitWeight)
    {
        // Moving within the same bag, a bag without weight checks, or weightless units never caps
        // the count.
        if (isSameBag || !checksWeight || unitWeight <= 0f)
            return int.MaxValue;
        float room = maxWeight - currentWeight;
        // The epsilon keeps float error from losing a unit that exactly fits: with 3 of room and a
        // unit of 1.5, the result is 2. The 2147483646 cap keeps the cast inside int.
        return room <= 0f ? 0 : (int)Math.Min(2147483646, Math.Floor((room + 0.0001f) / unitWeight));
    }

    public static SplitPlan Plan(SplitKind kind, StackDrag drag, BagGrid destination, int stackLimit,
        int unitsWeightAllows, int? chosenUnits = null)
    {
        if (kind == SplitKind.None || destination is null)
            return new SplitPlan.Vanilla();
        if (kind == SplitKind.Join)
            return PlanJoin(drag, destination, stackLimit, unitsWeightAllows);
        if (drag.Count < 2)
            return new SplitPlan.Vanilla();
        if (destination.TakesOneUnit)
            return new SplitPlan.Vanilla();
        if (destination.IsStation || destination.HasOwnRules)
            return new SplitPlan.Refused(Refusal.OwnRules);

        var dropCells = new Footprint(drag.DropAt.X, drag.DropAt.Y, drag.Width, drag.Height);
        if (!destination.Fits(dropCells))
            return new SplitPlan.Refused(Refusal.NoRoom);

        var touched = destination.Items.Where(item => item.Cells.Overlaps(dropCells)).ToList();
        // When the drop footprint covers nothing, a new stack is made, with at most Count - 1
        // units so the source keeps one.
        if (touched.Count == 0)
            return Units(kind, drag.Count, Math.Min(drag.Count - 1, unitsWeightAllows), chosenUnits,
                units => new SplitPlan.NewStack(drag.DropAt, units));

        var target = Target(drag, touched);
        if (target is null)
            return new SplitPlan.Refused(Refusal.NoRoom);
        if (target.Match == StackMatch.OtherItem)
            return new SplitPlan.Refused(Refusal.NoRoom);
        if (target.Match == StackMatch.OtherCondition)
            return new SplitPlan.Refused(Refusal.OtherCondition);
        if (target.Count >= stackLimit)
            return new SplitPlan.Refused(Refusal.StackFull);
        // The cap is the least of the dragged count, the room left in the target and the weight
        // limit. For example, dragging 10 onto 15 with a limit of 20 and weight for 3 gives 3.
        return Units(kind, drag.Count, Math.Min(Math.Min(drag.Count, stackLimit - target.Count), unitsWeightAllows),
            chosenUnits, units => new SplitPlan.JoinStack(target.Id, units));
    }

    private static SplitPlan PlanJoin(StackDrag drag, BagGrid destination, int stackLimit, int unitsWeightAllows)
    {
        if (destination.IsStation || destination.HasOwnRules || destination.TakesOneUnit)
            return new SplitPlan.Vanilla();
        var dropCells = new Footprint(drag.DropAt.X, drag.DropAt.Y, drag.Width, drag.Height);
        // A join also counts the item under the cursor, even when it lies outside the footprint.
        var touched = destination.Items.Where(item => item.Cells.Overlaps(dropCells)
                                                      || drag.Cursor is Cell cursor && item.Cells.Contains(cursor)).ToList();
        var target = Target(drag, touched);
        if (target is null || target.Match != StackMatch.Same)
            return new SplitPlan.Vanilla();
        int units = Math.Min(Math.Min(drag.Count, stackLimit - target.Count), unitsWeightAllows);
        // No room in the target or no weight allowance falls back to the normal drop instead of a
        // refusal.
        return units <= 0 ? new SplitPlan.Vanilla() : new SplitPlan.JoinStack(target.Id, units);
    }

    public static SplitPlan PlanRightClick(SplitKind kind, StackDrag stack, BagGrid bag, int? chosenUnits = null)
    {
        if (kind == SplitKind.None || stack.Count < 2)
            return new SplitPlan.Vanilla();
        if (bag.IsStation || bag.HasOwnRules)
            return new SplitPlan.Refused(Refusal.OwnRules);
        // The new stack goes to the free spot nearest the stack's own position.
        var place = NearestFreeCell(bag, stack.Width, stack.Height, stack.DropAt);
        return place is Cell cell
            ? Units(kind, stack.Count, stack.Count - 1, chosenUnits, units => new SplitPlan.NewStack(cell, units))
            : new SplitPlan.Refused(Refusal.NoRoom);
    }

    public static Cell? NearestFreeCell(BagGrid bag, int width, int height, Cell near)
    {
        Cell? best = null;
        int bestSquaredDistance = int.MaxValue;
        for (int y = 0; y + height <= bag.Rows; y++)
        {
            for (int x = 0; x + width <= bag.Columns; x++)
            {
                int squaredDistance = (x - near.X) * (x - near.X) + (y - near.Y) * (y - near.Y);
                // Squared distance avoids a root. Because of the >= test, a tie keeps the spot
                // found first in the row-by-row scan.
                if (squaredDistance >= bestSquaredDistance || !bag.IsFree(new Footprint(x, y, width, height)))
                    continue;
                best = new Cell(x, y);
                bestSquaredDistance = squaredDistance;
            }
        }

        return best;
    }

    public static StackMatch MatchOf(StackFacts dragged, StackFacts other, bool isSameQuality, bool isNewlyStackable,
        bool neverSpoils, float? nowHours)
    {
        if (dragged.ConfigId != other.ConfigId)
            return StackMatch.OtherItem;
        // Condition counts as equal only when neither stack has its own weight and the qualities
        // match, and pollution and map-preset flags agree.
        bool conditionDiffers = !(!dragged.HasOwnWeight && !other.HasOwnWeight && isSameQuality)
                                || dragged.IsPolluted != other.IsPolluted
                                || dragged.IsMapPreset != other.IsMapPreset;
        if (conditionDiffers)
            return StackMatch.OtherCondition;
        // Freshness is compared only for newly stackable items. Stacks that fail that check count
        // as a different condition.
        return isNewlyStackable
               && !StackIdentity.CanJoin(dragged.Freshness, other.Freshness, nowHours, neverSpoils)
            ? StackMatch.OtherCondition
            : StackMatch.Same;
    }

    public static Phrase Explain(Refusal reason) => reason switch
    {
        Refusal.NoRoom => Texts.NoRoom,
        Refusal.StackFull => Texts.StackFull,
        Refusal.TooHeavy => Texts.TooHeavy,
        Refusal.OtherCondition => Texts.OtherCondition,
        Refusal.OwnRules => Texts.OwnRules,
        Refusal.Unreadable => Texts.Unreadable,
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "every refusal needs words for the player"),
    };

    public static Landing LandingOf(long ownerId, Cell at, long droppedOwnerId, Cell droppedAt) =>
        ownerId != droppedOwnerId ? Landing.OnTheGround : at == droppedAt ? Landing.WhereDropped : Landing.ElsewhereInBag;

    public static Phrase? Explain(Landing landing) => landing switch
    {
        Landing.WhereDropped => null,
        Landing.ElsewhereInBag => Texts.ElsewhereInBag,
        Landing.OnTheGround => Texts.OnTheGround,
        _ => throw new ArgumentOutOfRangeException(nameof(landing), landing, "every landing needs words for the player"),
    };

    private static GridItem? Target(StackDrag drag, List<GridItem> touched)
    {
        // The dragged item never counts as its own target.
        var contenders = touched.Where(item => item.Id != drag.ItemId).ToList();
        var underCursor = drag.Cursor is Cell cursor ? contenders.Find(item => item.Cells.Contains(cursor)) : null;
        // With no cursor hit, a target is chosen only when the footprint touches exactly one item
        // and that item is not the dragged one.
        return underCursor ?? (contenders.Count == 1 && touched.Count == 1 ? contenders[0] : null);
    }

    private static SplitPlan Units(SplitKind kind, int count, int max, int? chosenUnits,
        Func<int, SplitPlan> carryOut)
    {
        // Every caller already guarantees room in the stack and at least one spare unit, so a zero
        // cap here comes from weight.
        if (max <= 0)
            return new SplitPlan.Refused(Refusal.TooHeavy);
        if (chosenUnits is { } chosen)
            return carryOut(Math.Clamp(chosen, 1, max));
        // Half rounds down and stays between 1 and max, so 7 units give 3, and a max of 2 gives 2.
        int half = Math.Clamp(count / 2, 1, max);
        return kind switch
        {
            SplitKind.One => carryOut(1),
            SplitKind.Half => carryOut(half),
            SplitKind.Choose when max == 1 => carryOut(1),
            SplitKind.Choose => new SplitPlan.Choose(max, half),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "a drag without a modifier is never planned as a split"),
        };
    }
}
