using System;
using UnityEngine;

/// <summary>
/// Disabled is zero and so the default; inserting members shifts the values of the later ones.
/// </summary>
public enum AudioPickSubItemMode
{
    Disabled,                       // Disabled
    Random,                         // play a random item to another
    RandomNotSameTwice,             // play random not playing the last one
    Sequence,                       // play the next on the list. If at the last start from the first
    SequenceWithRandomStart,        // play the next on the list with a random start
    AllSimultaneously,              // play all the sub items together
    TwoSimultaneously,              // play two chosen randomly
    StartLoopSequenceWithFirst      // play from the first sound to the last and start the loop from the first sound
}
