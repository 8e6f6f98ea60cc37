using System;
using System.IO;
using System.Linq;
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

    private static TextEntryDialog Name(Scene scene, Action prompt, string name, string button)
    {
        prompt();
        var dialog = (TextEntryDialog)scene.Dialogs.Top;
        dialog.InputField.text = name;
        dialog.Press(button);
        return dialog;
    }

    /// <summary>The bindings page open on a keyboard, optionally editing a copy of the Keyboard scheme.</summary>
    private static Scene Editor(string copy = "Mine")
    {
        var scene = Game.Start();
        scene.Pages.Open(scene.Bindings._page);
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        if (copy != null) Name(scene, scene.Bindings.PromptCopyScheme, copy, "Copy");
        return scene;
    }

    private static InputAction Action(Scene scene, string name) =>
        scene.Input.DefaultActions.Asset.FindActionMap("Menu").FindAction(name);

    private static int Slot(Scene scene, InputAction action) =>
        Enumerable.Range(0, action.bindings.Count).First(i => action.bindings[i].groups == scene.Bindings.SelectedControlScheme.bindingGroup);

    private static string Bound(Scene scene, string action)
    {
        var a = Action(scene, action);
        return a.bindings[Slot(scene, a)].effectivePath;
    }

    /// <summary>Edits the action's binding in the selected scheme and applies the path as the game does on a press.</summary>
    private static void Rebind(Scene scene, string action, string path)
    {
        var a = Action(scene, action);
        scene.Bindings.PromptEditBinding(a, Slot(scene, a));
        var operation = scene.Bindings._rebindOperation;
        operation.OnApplyBinding(InputControlPath.TryFindControl(operation._device, path), path);
        Game.Frames();
    }

    [Fact]
    public void ABindingShowsTheGamesNativeGlyph()
    {
        var scene = Game.Start();
        var glyph = new InputControlGlyph { Name = "Enter key" };
        scene.Input._glyphs["Keyboard/enter"] = glyph;
        scene.Pages.Open(scene.Bindings._page);
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        Assert.Same(glyph, scene.Bindings.GetBindingGlyph(Action(scene, "Green"), 0));
    }

    [Fact]
    public void SchemeNamesAreCheckedAndARenameIsApplied()
    {
        var scene = Editor();
        var dialog = Name(scene, scene.Bindings.PromptNewScheme, "  ", "Create");
        Assert.Same(dialog, scene.Dialogs.Top);
        Assert.StartsWith("Use 1–64 characters", dialog.Message);
        dialog.InputField.text = "keyboard";
        dialog.Press("Create");
        Assert.Equal("That name is already in use. Choose another scheme name.", dialog.Message);
        dialog.Press("Cancel");

        scene.Bindings.PromptSelectScheme();
        scene.Dialogs.Top.Press("Rename current scheme");
        Name(scene, () => { }, " Practice ", "Rename");
        Assert.False(scene.Dialogs.IsDialogOpen);
        Assert.Equal("Practice", scene.Bindings.SelectedControlScheme.name);
        Assert.Equal(1, scene.Input.DefaultActions.Asset.m_ControlSchemes.Count(s => s.name == "Practice"));
        Assert.DoesNotContain(scene.Input.DefaultActions.Asset.m_ControlSchemes, s => s.name == "Mine");
    }

    [Fact]
    public void ACollidingRebindOffersASwap()
    {
        var scene = Editor();
        Rebind(scene, "Red", "<Keyboard>/enter");
        var dialog = scene.Dialogs.Top;
        Assert.Equal(new[] { "Swap inputs", "Keep both", "Cancel" }, dialog.Buttons);
        Assert.Equal("<Keyboard>/escape", Bound(scene, "Red"));
        dialog.Press("Swap inputs");
        Assert.Equal("<Keyboard>/enter", Bound(scene, "Red"));
        Assert.Equal("<Keyboard>/escape", Bound(scene, "Green"));
    }
}
