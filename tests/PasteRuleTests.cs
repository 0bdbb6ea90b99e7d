using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ZenviTro;
using ZenviTro.Paste;

/// <summary>
/// The rules a paste rests on: the "&lt;|...|&gt;" commands inside pasted text, the app targets that
/// gate a conditional submit, and the check that a selection replace still lands on its selection.
/// </summary>
public class PasteRuleTests
{
    /// <summary>The applier's segments as "text|[Command]|text".</summary>
    private static string Segments(string text)
    {
        // Reached by reflection because the method is private. Renaming it, or its segment's
        // Command and Text properties, breaks these tests.
        var parse = typeof(PasteChangeApplier).GetMethod("ParseCommandSegments", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var segments = (System.Collections.IEnumerable)parse.Invoke(new PasteChangeApplier(), [text])!;
        return string.Join("|", segments.Cast<object>().Select(segment =>
        {
            var command = (PasteChangeApplier.CommandInfo?)segment.GetType().GetProperty("Command")!.GetValue(segment);
            // A segment without a command is plain text.
            return command is null ? (string)segment.GetType().GetProperty("Text")!.GetValue(segment)! : $"[{command.Type}]";
        }));
    }

    [Theory]
    [InlineData("a<|TAB|>b", "a|[Tab]|b")]
    [InlineData("<|ENTER|><|enter|>", "[Enter]|[Enter]")]
    [InlineData("hi<|WAIT_50|>", "hi|[Wait]")]
    // Unknown commands and zero waits are removed without doing anything.
    [InlineData("x<|NOPE|>y", "x|y")]
    [InlineData("x<|WAIT_0|>y", "x|y")]
    // Anything but word characters between the markers, or a marker left open, stays as text.
    [InlineData("<|a b|> and <|ENTER", "<|a b|> and <|ENTER")]
    public void PastedTextIsSplitAtItsCommands(string text, string expected)
    {
        Assert.Equal(expected, Segments(text));
    }

    /// <summary>
    /// A payload follows the name as hex of its UTF-8 bytes. For ENTER_IF_APP_ it is the target;
    /// for SUBMIT_IF_APP_ it is a mode, a newline, then the target. An empty target or mode, an odd
    /// number of digits, non-hex digits or a mode other than enter or ctrl_enter gives no command.
    /// Names match in any case.
    /// </summary>
    [Theory]
    [InlineData("TAB", null, "Tab", 0, null)]
    [InlineData("Enter_Shift", null, "EnterShift", 0, null)]
    [InlineData("wait_250", null, "Wait", 250, null)]
    [InlineData("WAIT_x", null, null, 0, null)]
    [InlineData("ENTER_IF_APP_", "bundle:code.exe", "EnterIfApp", 0, "bundle:code.exe")]
    [InlineData("ENTER_IF_APP_", "", null, 0, null)]
    [InlineData("ENTER_IF_APP_626", null, null, 0, null)]
    [InlineData("ENTER_IF_APP_ZZ", null, null, 0, null)]
    [InlineData("SUBMIT_IF_APP_", "ctrl_enter\nname:slack", "EnterCtrl", 0, "name:slack")]
    [InlineData("submit_if_app_", "enter\nbundle:x", "Enter", 0, "bundle:x")]
    [InlineData("SUBMIT_IF_APP_", "enter\n", null, 0, null)]
    [InlineData("SUBMIT_IF_APP_", "\nbundle:x", null, 0, null)]
    [InlineData("SUBMIT_IF_APP_", "tab\nbundle:x", null, 0, null)]
    public void CommandsAreRecognisedByName(string command, string? hexPayload, string? type, int milliseconds, string? target)
    {
        if (hexPayload is not null)
        {
            // Convert.ToHexString writes uppercase digits.
            command += Convert.ToHexString(Encoding.UTF8.GetBytes(hexPayload));
        }

        var info = PasteChangeApplier.ParseCommand(command);

        Assert.Equal(type, info?.Type.ToString());
        Assert.Equal(milliseconds, info?.Milliseconds ?? 0);
        Assert.Equal(target, info?.Target);
    }

    [Theory]
    [InlineData(2_048, true)]
    [InlineData(2_049, false)]
    public void AppTargetIsAtMost2048Bytes(int bytes, bool decoded)
    {
        // 2048 bytes are 4096 hex digits; one byte more is refused.
        var hex = Convert.ToHexString(Encoding.UTF8.GetBytes(new string('a', bytes)));

        Assert.Equal(decoded, PasteChangeApplier.DecodeAutoEnterTarget("ENTER_IF_APP_" + hex) is not null);
    }

    /// <summary>
    /// name: needs more than a prefix of the app's name, and exact-name: needs the whole name. A
    /// submit-context line names the field kind ("Comment box" counts as a comment) and also needs
    /// a following target that matches.
    /// </summary>
    [Theory]
    [InlineData("identity:aumid:x!app", true)]
    [InlineData("bundle:code.exe", true)]
    // Targets are compared as given, so only lowercase ones can match.
    [InlineData("bundle:Code.exe", false)]
    [InlineData("name:slack", true)]
    [InlineData("name:sla", false)]
    [InlineData("exact-name:slack", false)]
    [InlineData("exact-name:slack: general", true)]
    [InlineData("app:code.exe", false)]
    [InlineData("submit-context:comment\nbundle:code.exe\nname:slack", true)]
    [InlineData("submit-context:comment\nbundle:other", false)]
    [InlineData("submit-context:search\nbundle:code.exe", false)]
    [InlineData("submit-context:comment", false)]
    public void AppTargetMatchesTheContextItNames(string target, bool matches)
    {
        // The runtime id's spaces and capitals do not stop the lowercase identity target matching
        // it.
        var context = new Context
        {
            ActiveApplicationRuntimeId = " AUMID:X!App ",
            ActiveApplicationBundleId = "Code.exe",
            ActiveApplication = "Slack: general",
            FocusedElementDescription = "Comment box",
        };

        Assert.Equal(matches, PasteChangeApplier.AutoEnterTargetMatchesContext(target, context));
    }

    /// <summary>
    /// Search wins when a description mentions both search and comment. A word that merely contains
    /// "commit" is not a commit field, and no description gives unknown.
    /// </summary>
    [Theory]
    [InlineData(null, "unknown")]
    [InlineData("Comment search field", "search")]
    [InlineData("検索", "search")]
    [InlineData("Add a Comment", "comment")]
    [InlineData("Commit message", "commit")]
    [InlineData("commit-notes.txt", "other")]
    [InlineData("Edit", "other")]
    public void SubmitFieldIsClassifiedByItsDescription(string? description, string kind)
    {
        Assert.Equal(kind, PasteChangeApplier.ClassifySubmitField(description));
    }

    /// <summary>
    /// The focused field must be the one captured. Two empty identities do not count as the same,
    /// and a null expected identity skips the check. An empty target list matches any app.
    /// </summary>
    [Theory]
    [InlineData("42", "42", "bundle:code.exe", true)]
    [InlineData("42", "43", "bundle:code.exe", false)]
    [InlineData("", "", "bundle:code.exe", false)]
    [InlineData("42", "42", "bundle:other", false)]
    [InlineData(null, "43", "", true)]
    public void SubmitNeedsTheSameFocusedFieldAndApp(string? expectedField, string currentField, string target, bool matches)
    {
        var current = new Context { ActiveApplicationBundleId = "code.exe", FocusedElementIdentity = currentField };
        // The current context comes from this provider; the captured one passed below is empty.
        var applier = new PasteChangeApplier(() => current);
        string[] targets = target.Length == 0 ? [] : [target];

        Assert.Equal(matches, applier.SubmitTargetsMatchCurrentContext(targets, new Context(), expectedField));
    }

    [Theory]
    [InlineData("none", true)]
    [InlineData("app", false)]
    [InlineData("bundle", false)]
    [InlineData("runtime", false)]
    [InlineData("description", false)]
    [InlineData("identity", false)]
    [InlineData("selection", false)]
    // The selection is compared by its text: a read of only the selection has other offsets.
    [InlineData("offsets", true)]
    [InlineData("carets", true)]
    public void EditTargetMatchesOnlyTheSameAppFieldAndSelection(string differs, bool matches)
    {
        Context Make() => new()
        {
            ActiveApplication = "Notepad",
            ActiveApplicationBundleId = "notepad",
            ActiveApplicationRuntimeId = "process:notepad",
            FocusedElementDescription = "edit",
            FocusedElementIdentity = "42.7",
            TextFieldContent = "hello world",
            SelectionStart = 6,
            SelectionEnd = 11,
        };
        var captured = Make();
        var current = Make();
        switch (differs)
        {
            case "app": current.ActiveApplication = "Word"; break;
            case "bundle": current.ActiveApplicationBundleId = "winword"; break;
            case "runtime": current.ActiveApplicationRuntimeId = "process:winword"; break;
            case "description": current.FocusedElementDescription = "document"; break;
            case "identity": current.FocusedElementIdentity = "42.8"; break;
            case "selection": current.SelectionStart = 0; current.SelectionEnd = 5; break;
            case "offsets": current.TextFieldContent = "world"; current.SelectionStart = 0; current.SelectionEnd = 5; break;
            case "carets":
                // Empty selections at different carets still match, since both select the same
                // empty text.
                captured.SelectionStart = captured.SelectionEnd = 2;
                current.SelectionStart = current.SelectionEnd = 4;
                break;
        }

        Assert.Equal(matches, EditTargetMatcher.Matches(captured, current));
    }

    /// <summary>
    /// For Code.exe the @ of a tag is kept, while in Notepad it is dropped. Commands never reach
    /// the clipboard.
    /// </summary>
    [Theory]
    [InlineData("Code.exe", "Visual Studio Code", "@notes.md<|TAB|>", "@notes.md")]
    [InlineData("notepad", "Notepad", "@notes.md<|TAB|>", "notes.md")]
    [InlineData("notepad", "Notepad", "a<|WAIT_100|>b", "ab")]
    public async Task TagSyntaxIsKeptOnlyForVSCodeLikeEditors(string bundleId, string app, string text, string pasted)
    {
        var context = new Context { ActiveApplicationBundleId = bundleId, ActiveApplication = app };

        Assert.True(await new PasteChangeApplier().Insert(text, context));

        // The last text the paste put on the clipboard.
        string? clipboard = null;
        // Windows Forms clipboard calls need an STA thread, so the read runs on the clipboard
        // service's thread.
        await ClipboardThreadService.Instance.InvokeAsync(() => clipboard = Clipboard.GetText());
        Assert.Equal(pasted, clipboard);
    }
}
