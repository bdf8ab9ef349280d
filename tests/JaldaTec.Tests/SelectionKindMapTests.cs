/*
 * Tests for SelectionKindMap, which converts both ways between Rhino's ObjectType bit flags and
 * ModuleSelectionKind (aliased K) and builds display text for kinds. FromRhino folds bits it does
 * not know into Other. ToRhino builds a filter mask in which zero means no filter.
 */
using JaldaTec.Market;
using Xunit;
using K = JaldaTec.Contracts.ModuleSelectionKind;

namespace JaldaTec.Tests;

public class SelectionKindMapTests
{
    // Rhino ObjectType bits: point 1, curve 4, surface 8, brep 16, annotation 512, text dot 8192, hatch 65536.
    [Theory]
    [InlineData(0u, K.None)]
    [InlineData(4u | 8u, K.Curve | K.Surface)]
    [InlineData(65536u, K.Section)]                             // a hatch means a section
    [InlineData(512u | 8192u, K.Annotation)]
    [InlineData(1u << 20, K.Other)]                             // bits Rhino has but the map does not know
    [InlineData(16u | (1u << 20), K.Brep | K.Other)]
    public void FromRhinoCountsUnknownBitsAsOther(uint objectType, K expected) =>
        Assert.Equal(expected, SelectionKindMap.FromRhino(objectType));

    /// <summary>
    /// ToRhino ORs together the bits for each kind, so Curve | Brep gives 4 | 16 = 20.
    /// </summary>
    [Theory]
    [InlineData(K.Curve | K.Brep, 4u | 16u)]
    [InlineData(K.Annotation, 512u | 8192u)]
    [InlineData(K.Curve | K.Other, 0u)]                          // "other" accepts anything: no filter
    [InlineData(K.None, 0u)]
    public void ToRhinoGivesTheFilter(K kinds, uint expected) => Assert.Equal(expected, SelectionKindMap.ToRhino(kinds));

    [Fact]
    public void EveryKnownKindSurvivesTheRoundTrip()
    {
        // Other turns into 0, which reads back as None, so it cannot round-trip; None is skipped
        // along with it.
        foreach (var kind in Enum.GetValues<K>().Where(k => k is not (K.None or K.Other)))
            Assert.Equal(kind, SelectionKindMap.FromRhino(SelectionKindMap.ToRhino(kind)));
    }

    /// <summary>
    /// A flag value has no written order, so Display uses its own fixed order of names, joined by a
    /// comma and a space, and None has its own text.
    /// </summary>
    [Theory]
    [InlineData(K.None, "chưa chọn gì")]
    [InlineData(K.Surface | K.Curve, "đường cong, mặt")]
    [InlineData(K.Light | K.Other, "đèn, khác")]
    public void DisplayNamesTheKinds(K kinds, string expected) => Assert.Equal(expected, SelectionKindMap.Display(kinds));
}
