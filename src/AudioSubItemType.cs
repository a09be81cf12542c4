/*
 * Two kinds of audio sub item: a clip or an item.
 */
using UnityEngine;

public enum AudioSubItemType
{
    Clip,
    Item
}
