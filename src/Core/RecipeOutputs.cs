/*
 * The item ids a cooking recipe gives at each of its four outcome grades.
 */
namespace Stacking.Core;

public readonly record struct RecipeOutputs(int Perfect, int Good, int Normal, int Fail);
