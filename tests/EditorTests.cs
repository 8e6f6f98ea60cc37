using System;
using System.IO;
using System.Linq;
using RebirthClient.Common.Input;
using RebirthClient.Common.Menu;
using RebirthClient.Menu.Bindings;
using StandIn;
using UnityEngine.InputSystem;
using Xunit;

namespace TourKeys.Tests;

public class EditorTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the class instance after each test. The recursive delete removes whatever the
    /// plug-in saved, and Enable unpatches and reloads it, so a scheme created in one test never
    /// shows up in the next.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(Game.Folder)) Directory.Delete(Game.Folder, true);
        Game.Enable();
    }

    /// <summary>The bindings page on a keyboard, past its quiet period, optionally on a copy of the Keyboard scheme.</summary>
    private static Scene Editor(bool copy = true)
    {
        // Passing "Mine" asks for a copy under that name, and null keeps the stock Keyboard
        // scheme.
        var scene = BindingTests.Editor(copy ? "Mine" : null);
        // Thirty frames is past the 25 after which a submit is no longer swallowed, as
        // SubmitsAreSwallowedForAWhileAfterADeviceIsChosen shows.
        Game.Frames(30);
        return scene;
    }

    /// <summary>
    /// Each binding whose groups string equals the group exactly becomes "map path", and the
    /// Settings map is skipped. Sorting lets two schemes be compared without regard to binding
    /// order. A binding shared as "MidiDrums;Mine" matches neither group, because the comparison is
    /// exact equality.
    /// </summary>
    private static string[] Paths(Scene scene, string group) => scene.Input.DefaultActions.Asset.m_ActionMaps.Where(m => m.name != "Settings")
        .SelectMany(m => m.m_Bindings.Where(b => b.groups == group).Select(b => m.name + " " + b.path)).OrderBy(p => p).ToArray();
    /// <summary>
    /// This is the child at that position under the bindings list, read as component T. Unity's
    /// GetComponent gives null when that child lacks T.
    /// </summary>
    private static T Row<T>(Scene scene, int index) where T : Navigatable => scene.Bindings._bindingsList.transform.GetChild(index).GetComponent<T>();

    [Fact]
    public void ThePickerOffersRenameAndResetAndResetRestoresTheDefaults()
    {
        var scene = Editor();
        var mine = scene.Bindings.SelectedControlScheme.bindingGroup;
        var red = BindingTests.Action(scene, "Red");
        // This rebinds the first Red binding in the copy's group to <Keyboard>/a, so the copy
        // differs from the defaults before the reset. First throws if Red has no binding in that
        // group.
        red.ChangeBindingOnScheme(Enumerable.Range(0, red.bindings.Count).First(i => red.bindings[i].groups == mine), scene.Bindings.SelectedControlScheme, "<Keyboard>/a");
        Assert.NotEqual(Paths(scene, "Keyboard"), Paths(scene, mine));
        // A binding shared with this scheme, in a map the preset leaves empty, loses the scheme.
        var drums = scene.Input.DefaultActions.Asset.FindActionMap("FourLaneDrums");
        // InputBinding is a struct, so the edited copy has to be written back into the array for
        // the change to take effect.
        var shared = drums.m_Bindings[0];
        shared.groups += ";" + mine;
        drums.m_Bindings[0] = shared;
        scene.Bindings.PromptSelectScheme();
        // The rename and reset entries are expected to be the picker's last two buttons.
        Assert.Equal(new[] { "Rename current scheme", "Reset current scheme" }, scene.Dialogs.Top.Buttons[^2..]);
        scene.Dialogs.Top.Press("Reset current scheme");
        var dialog = scene.Dialogs.Top;
        // Reset asks for confirmation, and the message names both the copy and the stock scheme it
        // is restored from.
        Assert.Equal("Replace all bindings in Mine with the Keyboard defaults?", dialog.Message);
        dialog.Press("Reset");
        Assert.False(scene.Dialogs.IsDialogOpen);
        Assert.Equal(Paths(scene, "Keyboard"), Paths(scene, mine));
        // Only the copy's group is stripped from the shared binding, and its original MidiDrums
        // group remains.
        Assert.Equal("MidiDrums", drums.m_Bindings[0].groups);
    }

    [Fact]
    public void DeletingTheSelectedSchemeFallsBackToAStockScheme()
    {
        var scene = Editor();
        var mine = scene.Bindings.SelectedControlScheme.bindingGroup;
        scene.Bindings.PromptEditCurrentScheme();
        scene.Dialogs.Top.Press("Delete scheme");
        // Deleting the selected copy falls back to Keyboard, drops the copy from the page's list
        // and refills the bindings list.
        Assert.Equal("Keyboard", scene.Bindings.SelectedControlScheme.bindingGroup);
        Assert.DoesNotContain(scene.Bindings._supportedSchemes, s => s.bindingGroup == mine);
        Assert.NotEmpty(scene.Bindings._bindingsList._bindingsData);
    }

    [Fact]
    public void SubmitsAreSwallowedForAWhileAfterADeviceIsChosen()
    {
        var scene = Game.Start();
        scene.Pages.Open(scene.Bindings._page);
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        // Choosing a device resets the page's input once and sets one required input.
        Assert.Equal(1, scene.Bindings._page.InputResets);
        Assert.Equal(1, scene.Bindings._requiredInputCount);
        // The submit reports itself handled, but no rebind dialog opens while the quiet period
        // lasts.
        Assert.True(Row<BindingNavItem>(scene, 1).OnSubmit());
        Assert.False(scene.Bindings._rebindDialog.gameObject.activeSelf);
        Game.Frames(25);
        Row<BindingNavItem>(scene, 1).OnSubmit();
        Assert.True(scene.Bindings._rebindDialog.gameObject.activeSelf);
    }

    [Fact]
    public void AKeyboardStepJumpsToTheNextActionsHeader()
    {
        var scene = Editor(copy: false);
        var nav = scene.Bindings._bindingsList.NavGroup;
        // Element 0 is a header and element 1 a binding row, so one keyboard step lands on the
        // next header at 2, and a step back returns to 0.
        Assert.True(nav.Jump(1, false, SelectionOrigin.Keyboard));
        Assert.Equal(2, nav.SelectedElement);
        Assert.True(nav.Jump(-1, false, SelectionOrigin.Keyboard));
        Assert.Equal(0, nav.SelectedElement);
    }

    [Fact]
    public void SubmittingAnActionOnACustomSchemeOpensItsBindingChooser()
    {
        var scene = Editor();
        var green = BindingTests.Action(scene, "Green");
        // On a custom scheme the submit opens a chooser titled with the action, rather than going
        // straight to the rebind dialog.
        Assert.True(Row<ActionNavItem>(scene, 0).OnSubmit());
        var dialog = scene.Dialogs.Top;
        Assert.Equal("Green", dialog.Title);
        Assert.Equal(new[] { "Cancel", "enter", "Add New Binding" }, dialog.Buttons);
        Assert.False(scene.Bindings._rebindDialog.gameObject.activeSelf);
        dialog.Press("enter");
        Assert.False(scene.Dialogs.IsDialogOpen);
        var op = scene.Bindings._rebindOperation;
        Assert.Same(green, op._action);
        // Choosing the existing "enter" binding starts a rebind on that binding, and the binding
        // belongs to the selected scheme.
        Assert.Equal(scene.Bindings.SelectedControlScheme.bindingGroup, green.bindings[op._bindingIndex].groups);
    }

    [Fact]
    public void StockSchemesCancelsAndStaleClicksLeaveSchemesAlone()
    {
        var scene = Editor(copy: false);
        scene.Bindings.PromptSelectScheme();
        // Stock schemes offer no reset.
        Assert.DoesNotContain("Reset current scheme", scene.Dialogs.Top.Buttons);
        scene.Dialogs.Top.Dismiss();

        scene = Editor();
        var mine = scene.Bindings.SelectedControlScheme;
        var before = Paths(scene, mine.bindingGroup);
        scene.Bindings.PromptSelectScheme();
        scene.Dialogs.Top.Press("Reset current scheme");
        // Cancelling the reset confirmation closes every dialog and leaves the copy's bindings as
        // they were.
        scene.Dialogs.Top.Press("Cancel");
        Assert.False(scene.Dialogs.IsDialogOpen);
        // A row clicked after the page switched schemes does nothing.
        scene.Bindings.PromptSelectScheme();
        var picker = scene.Dialogs.Top;
        scene.Bindings.SetControlScheme(scene.Bindings._supportedSchemes[0]);
        picker.Press("Rename current scheme");
        // The picker is still on top, so the stale rename press opened nothing.
        Assert.Same(picker, scene.Dialogs.Top);
        picker.Dismiss();
        // Deleting with another scheme selected keeps the page's selection.
        scene.Bindings.PromptEditCurrentScheme();
        scene.Dialogs.Top.Dismiss();
        scene.Input.DefaultActions.DeleteControlScheme(mine);
        Assert.Equal("Keyboard", scene.Bindings.SelectedControlScheme.bindingGroup);
        // The page keeps Keyboard selected, and its scheme list still holds the deleted copy's
        // entry.
        Assert.Contains(scene.Bindings._supportedSchemes, s => s.bindingGroup == mine.bindingGroup);
        // Keyboard keeps as many bindings as the copy had before, so removing the copy took
        // nothing from the stock scheme.
        Assert.Equal(before.Length, Paths(scene, "Keyboard").Length);
    }

    [Fact]
    public void OnlyKeyboardSingleStepsJumpAndStockActionsKeepTheGamesHandler()
    {
        var scene = Editor(copy: false);
        var nav = scene.Bindings._bindingsList.NavGroup;
        // Controller steps and keyboard steps larger than one move element by element, without the
        // header jump.
        Assert.True(nav.Jump(1, false, SelectionOrigin.Controller));
        Assert.Equal(1, nav.SelectedElement);
        Assert.True(nav.Jump(2, false, SelectionOrigin.Keyboard));
        Assert.Equal(3, nav.SelectedElement);
        // Past the last header without wrap the cursor stays; with wrap it reaches the first header.
        var last = nav.ElementCount - 1;
        nav.SelectNavigatable(Row<Navigatable>(scene, last), true, SelectionOrigin.Keyboard);
        // From the last element a step without wrap reports false and stays put, and with wrap it
        // reaches header 0.
        Assert.False(nav.Jump(1, false, SelectionOrigin.Keyboard));
        Assert.Equal(last, nav.SelectedElement);
        Assert.True(nav.Jump(1, true, SelectionOrigin.Keyboard));
        Assert.Equal(0, nav.SelectedElement);

        // On a stock scheme an action submit adds a binding as the game does.
        Row<ActionNavItem>(scene, 0).OnSubmit();
        Assert.False(scene.Dialogs.IsDialogOpen);
        // A binding index of -1 shows the operation adds a new binding instead of replacing one.
        Assert.Equal(-1, scene.Bindings._rebindOperation._bindingIndex);
        // Keyboard navigation inside the page ends a quiet period.
        scene.Bindings._rebindDialog.gameObject.SetActive(false);
        scene.Bindings.SetInputDevice(scene.Bindings.SelectedDevice);
        nav.Jump(1, false, SelectionOrigin.Keyboard);
        Row<BindingNavItem>(scene, 1).OnSubmit();
        // The keyboard jump ended the quiet period that SetInputDevice started, so this submit
        // begins a rebind on binding 0.
        Assert.Equal(0, scene.Bindings._rebindOperation._bindingIndex);
    }
}
