/*
 * These are the dictation modes that settings can hold. Settings loaded as defaults use
 * PushToTalk.
 */
namespace SttApp.Core;

public enum DictationMode
{
    PushToTalk,
    Toggle,
    WakePhrase,
}
