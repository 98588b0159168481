/*
 * Theme class with no known list of parts or states, so it yields every part from 0 to 31 with
 * every state from 0 to 15, each under a generic name.
 */
using System.Collections.Generic;

namespace ThemeElementExplorer;

/// <summary>
/// Class existance is defined in Visual Styles Diag sample
/// </summary>
class GuessClass: ThemeClass
{
    public GuessClass(string name)
    {
        Name = name;
    }

    public override IEnumerable<StateDescriptor> GetStates()
    {
        // This yields 32 × 16 = 512 candidates, all marked Guess. ScanClass keeps only those the
        // theme defines.
        for (int part=0; part<32; part++)
            for (int state=0; state<16; state++)
                yield return new()
                {
                    PartId = part,
                    PartName = "Part "+part,
                    StateId = state,
                    StateName = "State "+state,
                    Guess = true
                };
    }
}
