/*
 * Checks the class list that LoadClasses builds. Names must be sorted and unique ignoring case,
 * and must include Explorer:: twins. A few named classes must be GuessClass instances. For one
 * class, the test walks the part and state descriptors that GetStates yields, with their ids,
 * guess flags and display names.
 */
using System;
using System.Linq;
using Xunit;

namespace ThemeElementExplorer.Tests;

public class ThemeClassTests
{
    [Fact]
    public void LoadClassesReadsBothFilesWithTwinsAndGuesses()
    {
        ThemeClass[] classes = ThemeClass.LoadClasses().ToArray();
        string[] names = classes.Select(c => c.Name!).ToArray();

        // The list must equal its own case-insensitive sort, so it already comes out in that
        // order.
        Assert.Equal(names.OrderBy(n => n, StringComparer.InvariantCultureIgnoreCase), names);
        Assert.Equal(names.Length, names.Distinct(StringComparer.InvariantCultureIgnoreCase).Count());
        Assert.Empty(new[] { "BUTTON", "Explorer::BUTTON", "TEXTSTYLE", "MENUBAND", "Explorer::MENUBAND" }.Except(names));
        Assert.All(["AltTab", "Globals", "Text"], n => Assert.IsType<GuessClass>(classes.Single(c => c.Name == n)));
        // Button would collide with BUTTON ignoring case, so its absence goes with the uniqueness
        // check above.
        Assert.DoesNotContain("Button", names);
        Assert.Equal(39 * 2, classes.OfType<MsClass>().Count());

        StateDescriptor[] pushButton = classes.Single(c => c.Name == "Explorer::BUTTON").GetStates().TakeWhile(s => s.PartId == 1).ToArray();
        Assert.Equal([0, 1, 2, 3, 4, 5, 6], pushButton.Select(s => s.StateId));
        // Only state 0, the <default> entry, is flagged as a guess; states 1 to 6 are not.
        Assert.Equal([true, false, false, false, false, false, false], pushButton.Select(s => s.Guess));
        Assert.Equal(("BP_PUSHBUTTON (1)", "<default> (0)", "PBS_HOT (2)"), (pushButton[0].PartName, pushButton[0].StateName, pushButton[2].StateName));

        // a part without a state enum yields its default state alone
        StateDescriptor[] comboBackground = classes.Single(c => c.Name == "COMBOBOX").GetStates().Where(s => s.PartName == "CP_BACKGROUND (2)").ToArray();
        Assert.Equal(0, comboBackground.Single().StateId);
    }
}
