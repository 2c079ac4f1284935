/*
 * Maps keyboard shortcuts for the editor window to the same handlers the menus use, and it runs
 * before the focused control sees the key. The handler first lets text boxes and open menus or
 * drop-downs keep their keys, and it acts only when there is a current view. Ctrl chords run file,
 * edit, arrange, clip-mask and view commands, with Shift or Alt picking a variant. Bare keys set
 * the tool on the shared tool state, or act on the view's canvas for Escape, Enter, Delete and the
 * arrows. Keys it acts on are marked handled, and any other key returns early so normal routing
 * continues.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using VectorEdit.Core;

namespace VectorEdit.App;

public partial class MainWindow : Window
{
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Text boxes keep every key, so typing letters such as V or A never switches tools.
        if (Keyboard.FocusedElement is TextBox) return;
        // Otevřená nabídka nebo rozbalovací seznam (písma, čárkování…) dostává šipky, písmena i Esc sám.
        if (Keyboard.FocusedElement is MenuItem or System.Windows.Controls.ContextMenu or ComboBoxItem or ComboBox { IsDropDownOpen: true }) return;

        // With no current view there is nothing to act on, so the key passes through unhandled.
        var view = CurrentView;
        if (view is null) return;

        var editor = view.Editor;
        // HasFlag ignores any other modifiers held at the same time, so Ctrl+Shift+Alt+S still
        // counts as Ctrl+Shift+S and runs Save As.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.N: if (shift) FileNewFromClipboard_Click(sender, e); else FileNew_Click(sender, e); break;
                case Key.O: if (shift) ObjectTextToOutlines_Click(sender, e); else FileOpen_Click(sender, e); break;
                case Key.S: if (shift) FileSaveAs_Click(sender, e); else FileSave_Click(sender, e); break;
                case Key.E: FileExportPng_Click(sender, e); break;
                case Key.W: FileCloseTab_Click(sender, e); break;
                case Key.Z: if (shift) EditRedo_Click(sender, e); else EditUndo_Click(sender, e); break;
                case Key.Y: EditRedo_Click(sender, e); break;
                case Key.X: EditCut_Click(sender, e); break;
                case Key.C: EditCopy_Click(sender, e); break;
                case Key.V: if (shift) EditPasteInPlace_Click(sender, e); else EditPaste_Click(sender, e); break;
                case Key.F: EditPasteFront_Click(sender, e); break;
                case Key.D: if (shift) EditRepeatTransform_Click(sender, e); else EditDuplicate_Click(sender, e); break;
                case Key.A: if (shift) EditDeselect_Click(sender, e); else EditSelectAll_Click(sender, e); break;
                case Key.G: if (shift) ObjectUngroup_Click(sender, e); else ObjectGroup_Click(sender, e); break;
                case Key.J: if (shift) PathClose_Click(sender, e); else AnchorsJoin_Click(sender, e); break;
                // Ctrl+B has two meanings. If any selected node or one of its descendants is a
                // TextNode, such as a text inside a selected group, it sets bold; otherwise it
                // pastes behind.
                case Key.B: if (editor.SelectedNodes().SelectMany(n => n.SelfAndDescendants()).OfType<TextNode>().Any()) TextBold_Click(sender, e); else EditPasteBack_Click(sender, e); break;
                case Key.I: if (shift) FileInsertImage_Click(sender, e); else TextItalic_Click(sender, e); break;
                case Key.D7: if (alt) ClipMaskRelease_Click(sender, e); else ClipMaskMake_Click(sender, e); break;
                // The menu's check mark is flipped first and then the menu's handler runs, the
                // same pattern used for smart guides, grid and guides below.
                case Key.R: RulersMenu.IsChecked = !RulersMenu.IsChecked; ViewRulers_Click(sender, e); break;
                case Key.U: SmartGuidesMenu.IsChecked = !SmartGuidesMenu.IsChecked; ViewSmartGuides_Click(sender, e); break;
                case Key.D2: if (alt) ObjectUnlockAll_Click(sender, e); else ObjectLock_Click(sender, e); break;
                case Key.D3: if (alt) ObjectShowAll_Click(sender, e); else ObjectHide_Click(sender, e); break;
                case Key.OemOpenBrackets: if (shift) ArrangeBack_Click(sender, e); else ArrangeBackward_Click(sender, e); break;
                case Key.OemCloseBrackets: if (shift) ArrangeFront_Click(sender, e); else ArrangeForward_Click(sender, e); break;
                // Zoom accepts both the main-row keys and the numeric keypad keys.
                case Key.OemPlus: case Key.Add: ViewZoomIn_Click(sender, e); break;
                case Key.OemMinus: case Key.Subtract: ViewZoomOut_Click(sender, e); break;
                case Key.D0: case Key.NumPad0: ViewZoomFit_Click(sender, e); break;
                case Key.D1: case Key.NumPad1: ViewZoom100_Click(sender, e); break;
                case Key.OemQuotes: GridMenu.IsChecked = !GridMenu.IsChecked; ViewGrid_Click(sender, e); break;
                case Key.OemSemicolon: GuidesMenu.IsChecked = !GuidesMenu.IsChecked; ViewGuides_Click(sender, e); break;
                // Ctrl chords not listed here return without setting Handled, so other bindings or
                // controls can still receive them.
                default: return;
            }
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            // Tool keys only assign ActiveTool on the shared ToolState. Shift does not block them,
            // and only M uses Shift, where it picks the shape builder instead of the rectangle.
            case Key.V: ToolState.Shared.ActiveTool = Tool.Select; break;
            case Key.A: ToolState.Shared.ActiveTool = Tool.DirectSelect; break;
            case Key.P: ToolState.Shared.ActiveTool = Tool.Pen; break;
            case Key.N: ToolState.Shared.ActiveTool = Tool.Pencil; break;
            case Key.C: ToolState.Shared.ActiveTool = Tool.Scissors; break;
            case Key.T: ToolState.Shared.ActiveTool = Tool.Text; break;
            case Key.M: if (shift) ToolState.Shared.ActiveTool = Tool.ShapeBuilder; else ToolState.Shared.ActiveTool = Tool.Rectangle; break;
            case Key.L: ToolState.Shared.ActiveTool = Tool.Ellipse; break;
            case Key.Z: ToolState.Shared.ActiveTool = Tool.Zoom; break;
            case Key.G: ToolState.Shared.ActiveTool = Tool.Gradient; break;
            case Key.I: ToolState.Shared.ActiveTool = Tool.Eyedropper; break;
            case Key.H: ToolState.Shared.ActiveTool = Tool.Hand; break;
            case Key.OemPipe: case Key.OemBackslash: ToolState.Shared.ActiveTool = Tool.Line; break;
            // X alone is left unhandled; only Shift+X swaps the paints.
            case Key.X: if (shift) SwapPaints_Click(sender, e); else return; break;
            case Key.Escape: view.Canvas.HandleEscape(); break;
            // Enter is taken only while a pen draft exists; otherwise it stays unhandled.
            case Key.Enter: if (view.Canvas.HasPenDraft) view.Canvas.FinishPen(); else return; break;
            case Key.Delete: case Key.Back: EditDelete_Click(sender, e); break;
            // The step is NudgeStep, or NudgeStepBig with Shift. Negative x moves left and
            // negative y moves up, as in screen coordinates.
            case Key.Left: view.Canvas.NudgeSelection(-(shift ? AppSettings.Current.NudgeStepBig : AppSettings.Current.NudgeStep), 0); break;
            case Key.Right: view.Canvas.NudgeSelection(shift ? AppSettings.Current.NudgeStepBig : AppSettings.Current.NudgeStep, 0); break;
            case Key.Up: view.Canvas.NudgeSelection(0, -(shift ? AppSettings.Current.NudgeStepBig : AppSettings.Current.NudgeStep)); break;
            case Key.Down: view.Canvas.NudgeSelection(0, shift ? AppSettings.Current.NudgeStepBig : AppSettings.Current.NudgeStep); break;
            default: return;
        }
        // Setting Handled keeps the key from reaching the focused control, so arrows, for example,
        // don't also move focus.
        e.Handled = true;
    }
}
