/*
 * Numbers each kind of action a step can hold, from mouse, key, file, app, web and OCR actions to
 * control markers for delays, conditions, loops and block ends. Values are fixed explicitly, so
 * reordering members keeps them.
 */
namespace CalteTra.Model;

public enum ActionType
{
    MouseMove = 0,
    MouseMoveRelative = 1,
    MouseClick = 2,
    MouseDoubleClick = 3,
    MousePress = 4,
    MouseRelease = 5,
    KeyPress = 6,
    KeyCombo = 7,
    FileCopy = 8,
    Comment = 9,
    Delay = 10,
    Condition = 11,
    LoopStart = 12,
    LoopBreak = 13,
    OpenApp = 14,
    OpenFolder = 15,
    OpenWebpage = 16,
    ActiveWindow = 17,
    OcrMouseMove = 18,
    MouseMoveActiveWindow = 19,
    CopyFile = 20,
    PasteFile = 21,
    PasteText = 22,
    OcrMouseMoveActiveWindow = 23,
    WaitForKeyword = 24,
    WaitForConfirmation = 25,
    OcrMouseMoveRegion = 26,
    IfActiveWindowStart = 27,
    BlockEnd = 28,
    IfImeModeStart = 29,
    IfVoiceContainsStart = 30,
}
