/*
 * Flag set of keyboard modifier keys, meant to be combined.
 */
using System;

namespace NorroDor.App.Win;

[Flags]
public enum KeyModifiers
{
    /// <summary>
    /// Each value is its own bit, so Ctrl | Shift is 6.
    /// </summary>
    None = 0, Alt = 1, Ctrl = 2, Shift = 4, Win = 8,
}
