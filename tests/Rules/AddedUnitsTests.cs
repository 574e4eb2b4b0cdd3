/*
 * Checks the rules that judge an add from stack counts before and after it, keyed by stack id: an
 * add counts as started only when exactly one new stack holds exactly the added units; any other
 * outcome is undone. Two helpers list such new stacks and count surplus units.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class AddedUnitsTests
{
    /// <summary>
    /// One stack, id 1, of 5 units; each test judges against it.
    /// </summary>
    private static readonly Dictionary<long, int> Before = new() { [1] = 5 };

    [Fact]
    public void Only_one_new_stack_of_exactly_the_units_counts_as_started()
    {
        // A new stack 7 of 3 with 3 added is a clean start; the same change with 4 added is
        // undone, listing stack 7 and no grown stack.
        Assert.Equal(new AddResult.Started(7), AddedUnits.Judge(Before, new Dictionary<long, int> { [1] = 5, [7] = 3 }, 3));
        var wrongSize = Assert.IsType<AddResult.Undo>(AddedUnits.Judge(Before, new Dictionary<long, int> { [1] = 5, [7] = 3 }, 4));
        Assert.Equal(new long[] { 7 }, wrongSize.NewStacks);
        Assert.Empty(wrongSize.Grown);
    }

    [Fact]
    public void An_add_that_grew_a_stack_is_undone_to_its_count_from_before()
    {
        // Stack 1 grew from 5 to 6 and new stack 7 holds 2, so the undo lists 7 and sets 1 back to
        // 5.
        var undo = Assert.IsType<AddResult.Undo>(AddedUnits.Judge(Before, new Dictionary<long, int> { [1] = 6, [7] = 2 }, 3));
        Assert.Equal(new long[] { 7 }, undo.NewStacks);
        Assert.Equal(new Dictionary<long, int> { [1] = 5 }, undo.Grown);
        Assert.False(undo.DidNothing);
    }

    [Fact]
    public void A_stack_that_only_shrank_counts_as_nothing_done()
    {
        var undo = Assert.IsType<AddResult.Undo>(AddedUnits.Judge(Before, new Dictionary<long, int> { [1] = 3 }, 3));
        Assert.True(undo.DidNothing);
    }

    [Fact]
    public void NewStacksOf_lists_every_new_stack_of_exactly_the_units_by_id()
    {
        var after = new Dictionary<long, int> { [1] = 8, [9] = 3, [7] = 3, [8] = 2 };
        // Stacks 7 and 9 each hold 3 and are listed by id; 8 holds 2, and 1 only grew.
        Assert.Equal(new long[] { 7, 9 }, AddedUnits.NewStacksOf(Before, after, 3));
    }

    [Fact]
    public void UnitsTooMany_counts_growth_and_new_stacks_but_not_shrinking()
    {
        var after = new Dictionary<long, int> { [1] = 7, [2] = 1, [9] = 3 };
        // Stack 1 grew by 2 and new stack 9 holds 3, so 5; stack 2 shrank from 4 to 1 and adds
        // nothing.
        Assert.Equal(5, AddedUnits.UnitsTooMany(new Dictionary<long, int> { [1] = 5, [2] = 4 }, after));
    }
}
