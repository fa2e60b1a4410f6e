/*
 * Lists four states a voice can be in, from Ready to Damaged.
 */
namespace NorroDor.App;

public enum VoiceState { Ready, NotInstalled, Partial, Damaged }
