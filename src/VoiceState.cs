using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace NorroDor.App;

/// <summary>
/// Ready is 0, so default(VoiceState) is Ready.
/// </summary>
public enum VoiceState { Ready, NotInstalled, Partial, Damaged }
