/*
 * These xUnit tests drive the key-bindings page through its prompts and dialogs, covering scheme
 * naming rules, copy and rename of control schemes, rebinding with collision choices, and glyph
 * lookup for bindings. Most tests begin with Editor, which opens the page on a keyboard and copies
 * the stock Keyboard scheme so the bindings can be edited. Rebind opens the edit or add prompt for
 * an action, then hands a control path straight to the page's pending rebind operation in place of
 * a real key press. Bound and Slot then read back the binding that belongs to the selected scheme,
 * or to a named binding group.
 */
using System;
using System.IO;
using System.Linq;
using RebirthClient.Common.Input;
using RebirthClient.Common.Input.Glyphs;
using RebirthClient.Common.Menu.Dialogs;
using StandIn;
using UnityEngine.InputSystem;
using Xunit;

namespace TourKeys.Tests;

public class BindingTests : IDisposable
{
    /// <summary>Later tests start without the schemes made here.</summary>
    public void Dispose()
    {
        if (Directory.Exists(Game.Folder)) Directory.Delete(Game.Folder, true);
        Game.Enable();
    }

    /// <summary>
    /// Runs the prompt that opens a name dialog, then types the name and presses the given button
    /// through Game.Enter; the dialog is returned so a test can read its Message after a name is
    /// refused.
    /// </summary>
    private static TextEntryDialog Name(Scene scene, Action prompt, string name, string button)
    {
        prompt();
        return Game.Enter(scene, name, button);
    }

    /// <summary>The bindings page open on a keyboard, optionally editing a copy of the Keyboard scheme.</summary>
    internal static Scene Editor(string copy = "Mine")
    {
        var scene = Game.Start();
        scene.Pages.Open(scene.Bindings._page);
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        // Passing null skips the copy and leaves a stock scheme selected, which is how the
        // read-only case is tested.
        if (copy != null) Name(scene, scene.Bindings.PromptCopyScheme, copy, "Copy");
        return scene;
    }

    /// <summary>
    /// Every action these tests touch comes from the "Menu" map of the default actions asset.
    /// </summary>
    internal static InputAction Action(Scene scene, string name) =>
        scene.Input.DefaultActions.Asset.FindActionMap("Menu").FindAction(name);

    /// <summary>
    /// Picks the index of the first binding whose groups equal the given group, or the selected
    /// scheme's bindingGroup when none is given; First throws if the action has no binding in that
    /// group, so the test fails there.
    /// </summary>
    private static int Slot(Scene scene, InputAction action, string group = null) =>
        Enumerable.Range(0, action.bindings.Count).First(i => action.bindings[i].groups == (group ?? scene.Bindings.SelectedControlScheme.bindingGroup));

    private static string Bound(Scene scene, string action, string group = null)
    {
        var a = Action(scene, action);
        // effectivePath gives the override path when one is set and the plain path otherwise, so
        // this reads the result of a rebind.
        return a.bindings[Slot(scene, a, group)].effectivePath;
    }

    /// <summary>Edits the action's binding in the selected scheme (or adds one) and applies the path as the game does on a press.</summary>
    private static void Rebind(Scene scene, string action, string path, bool add = false)
    {
        var a = Action(scene, action);
        if (add) scene.Bindings.PromptAddNewBinding(a);
        else scene.Bindings.PromptEditBinding(a, Slot(scene, a));
        // The prompt leaves a pending rebind operation on the page; the path is resolved to a
        // control on that operation's device and both are passed to OnApplyBinding, as a real
        // press would do.
        var operation = scene.Bindings._rebindOperation;
        operation.OnApplyBinding(InputControlPath.TryFindControl(operation._device, path), path);
        // Frames are stepped before the caller looks at dialogs or bindings.
        Game.Frames();
    }

    [Fact]
    public void ABindingShowsTheGamesNativeGlyph()
    {
        var scene = Game.Start();
        var glyph = new InputControlGlyph { Name = "Enter key" };
        // The glyph is registered under "Keyboard/enter", and the same instance must come back for
        // Green's first binding.
        scene.Input._glyphs["Keyboard/enter"] = glyph;
        scene.Pages.Open(scene.Bindings._page);
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        Assert.Same(glyph, scene.Bindings.GetBindingGlyph(Action(scene, "Green"), 0));
    }

    [Fact]
    public void SchemeNamesAreCheckedAndARenameIsApplied()
    {
        var scene = Editor();
        // A name made only of spaces is refused with the length message and the dialog stays on
        // top; "keyboard" is then refused as already in use despite the case difference from the
        // stock Keyboard scheme.
        var dialog = Name(scene, scene.Bindings.PromptNewScheme, "  ", "Create");
        Assert.Same(dialog, scene.Dialogs.Top);
        Assert.StartsWith("Use 1–64 characters", dialog.Message);
        Game.Enter(scene, "keyboard", "Create");
        Assert.Equal("That name is already in use. Choose another scheme name.", dialog.Message);
        dialog.Press("Cancel");

        scene.Bindings.PromptSelectScheme();
        scene.Dialogs.Top.Press("Rename current scheme");
        // The padded name is stored trimmed as "Practice", and the old "Mine" entry is replaced
        // rather than left beside it.
        Game.Enter(scene, " Practice ", "Rename");
        Assert.False(scene.Dialogs.IsDialogOpen);
        Assert.Equal("Practice", scene.Bindings.SelectedControlScheme.name);
        Assert.Equal(1, scene.Input.DefaultActions.Asset.m_ControlSchemes.Count(s => s.name == "Practice"));
        Assert.DoesNotContain(scene.Input.DefaultActions.Asset.m_ControlSchemes, s => s.name == "Mine");
    }

    [Fact]
    public void ACollidingRebindOffersASwap()
    {
        var scene = Editor();
        // Red starts on escape and Green on enter, so moving Red to enter collides with Green;
        // until a choice is made Red keeps escape, and Swap hands escape to Green.
        Rebind(scene, "Red", "<Keyboard>/enter");
        var dialog = scene.Dialogs.Top;
        Assert.Equal(new[] { "Swap inputs", "Keep both", "Cancel" }, dialog.Buttons);
        Assert.Equal("<Keyboard>/escape", Bound(scene, "Red"));
        dialog.Press("Swap inputs");
        Assert.Equal("<Keyboard>/enter", Bound(scene, "Red"));
        Assert.Equal("<Keyboard>/escape", Bound(scene, "Green"));
    }

    [Fact]
    public void GlyphsFollowTheBindingsSchemeAndDeviceControl()
    {
        var scene = Game.Start();
        var glyph = new InputControlGlyph { Name = "Enter key" };
        scene.Input._glyphs["Keyboard/enter"] = glyph;
        scene.Pages.Open(scene.Bindings._page);
        scene.Bindings.SetInputDevice(InputSystem.AddDevice(new Keyboard("!enter")));
        Name(scene, scene.Bindings.PromptCopyScheme, "Mine", "Copy");
        var page = scene.Bindings;
        var green = Action(scene, "Green");
        // A stock Keyboard binding while the custom copy is selected.
        Assert.Same(glyph, page.GetBindingGlyph(green, Slot(scene, green, "Keyboard")));
        // The path is matched through the device's control, whatever its case.
        green.ChangeBindingOnScheme(Slot(scene, green), page.SelectedControlScheme, "<keyboard>/ENTER");
        Assert.Same(glyph, page.GetBindingGlyph(green, Slot(scene, green)));
        // A key the device lacks gets an empty glyph; a scheme the device has not is left to the game.
        var red = Action(scene, "Red");
        var missing = page.GetBindingGlyph(red, Slot(scene, red, "Keyboard"));
        Assert.NotNull(missing);
        Assert.Null(missing.Name);
        Assert.Null(page.GetBindingGlyph(green, Slot(scene, green, "Gamepad")));
    }

    [Fact]
    public void NameRulesUseTheRawTextAndSkipTheRenamedScheme()
    {
        var scene = Editor();
        // "Pad" plus a newline is refused with the length message, although its trimmed form would
        // pass, so the rule is checked on the raw text.
        var dialog = Name(scene, scene.Bindings.PromptNewScheme, "Pad\n", "Create");
        Assert.StartsWith("Use 1–64 characters", dialog.Message);
        Game.Enter(scene, "mididrums", "Create");
        Assert.StartsWith("That name is already in use.", dialog.Message);
        dialog.Press("Cancel");

        var stock = scene.Input.DefaultActions.Asset.m_ControlSchemes[0];
        // Renaming a stock scheme is refused with the read-only message, and the scheme keeps its
        // name.
        dialog = Name(scene, () => scene.Bindings.PromptRenameScheme(stock), "Typing", "Rename");
        Assert.Equal("This scheme is read-only. Make a copy to change it.", dialog.Message);
        Assert.Equal("Keyboard", scene.Input.DefaultActions.Asset.m_ControlSchemes[0].name);
        dialog.Press("Cancel");

        scene.Bindings.PromptSelectScheme();
        scene.Dialogs.Top.Press("Rename current scheme");
        // The prompt is a no-op because the menu button has already opened the rename dialog;
        // "MINE" is accepted because the scheme being renamed is left out of the in-use check.
        Name(scene, () => { }, "MINE", "Rename");
        Assert.False(scene.Dialogs.IsDialogOpen);
        Assert.Equal("MINE", scene.Bindings.SelectedControlScheme.name);
    }

    [Fact]
    public void KeepBothCancelAndRepeatsGiveTheirResults()
    {
        var scene = Editor();
        Rebind(scene, "Red", "<Keyboard>/enter");
        scene.Dialogs.Top.Press("Keep both");
        Assert.Equal("<Keyboard>/enter", Bound(scene, "Red"));
        Assert.Equal("<Keyboard>/enter", Bound(scene, "Green"));

        // Two actions already on the input leave no swap.
        Rebind(scene, "Up", "<Keyboard>/enter");
        var dialog = scene.Dialogs.Top;
        Assert.Equal(new[] { "Keep both", "Cancel" }, dialog.Buttons);
        Assert.Contains("already assigned to 2 actions", dialog.Message);
        dialog.Press("Cancel");
        Assert.False(scene.Dialogs.IsDialogOpen);
        Assert.Equal("<Keyboard>/upArrow", Bound(scene, "Up"));

        // The same input added again to its own action is only reported.
        Rebind(scene, "Red", "<Keyboard>/enter", add: true);
        dialog = scene.Dialogs.Top;
        Assert.Equal(new[] { "OK" }, dialog.Buttons);
        dialog.Press("OK");
        Assert.Single(Action(scene, "Red").bindings, b => b.groups == scene.Bindings.SelectedControlScheme.bindingGroup);

        // A free input is applied at once.
        Rebind(scene, "Down", "<Keyboard>/a");
        Assert.False(scene.Dialogs.IsDialogOpen);
        Assert.Equal("<Keyboard>/a", Bound(scene, "Down"));
    }

    [Fact]
    public void ARebindIsDroppedOnAStockSchemeOrAfterThePageChanged()
    {
        // With the stock scheme selected, the rebind to "a" is dropped and Red keeps escape.
        var scene = Editor(copy: null);
        Rebind(scene, "Red", "<Keyboard>/a");
        Assert.Equal("<Keyboard>/escape", Bound(scene, "Red"));

        Name(scene, scene.Bindings.PromptCopyScheme, "Mine", "Copy");
        var mine = scene.Bindings.SelectedControlScheme;
        Rebind(scene, "Red", "<Keyboard>/enter");
        // Switching scheme while the collision dialog is open means the later Swap press changes
        // nothing in the copied scheme and just closes the dialog.
        scene.Bindings.SetControlScheme(scene.Bindings._supportedSchemes[0]);
        scene.Dialogs.Top.Press("Swap inputs");
        Assert.False(scene.Dialogs.IsDialogOpen);
        Assert.Equal("<Keyboard>/escape", Bound(scene, "Red", mine.bindingGroup));
        Assert.Equal("<Keyboard>/enter", Bound(scene, "Green", mine.bindingGroup));
    }
}
