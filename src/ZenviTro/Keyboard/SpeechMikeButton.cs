/*
 * Maps each SpeechMikeButton to a fixed integer code; the explicit values skip 6 and 7.
 */
namespace ZenviTro.Keyboard;

public enum SpeechMikeButton
{
    F1 = 1,
    F2 = 2,
    F3 = 3,
    F4 = 4,
    Command = 5,
    Record = 8,
    Stop = 9,
    Play = 10,
    Forward = 11,
    Rewind = 12,
    EndOfLetter = 13,
    InsertOverwrite = 14,
    Instruction = 15
}
