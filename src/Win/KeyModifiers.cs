using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Forms = System.Windows.Forms;

namespace NorroDor.App.Win;

/// <summary>
/// Values are powers of two so they combine; for example, Ctrl | Shift is 6.
/// </summary>
[Flags]
public enum KeyModifiers
{
    None = 0, Alt = 1, Ctrl = 2, Shift = 4, Win = 8,
}
