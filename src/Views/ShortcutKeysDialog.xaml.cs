/*
 * Lists the keyboard shortcuts in searchable sections and lets the user rebind the editable ones.
 * ShowFor brings a visible dialog forward or else opens a new modal one, and IsOpen with
 * OpenStateChanged report this to listeners until the dialog closes. The catalog is wrapped in
 * item view models kept in sections; filtering builds new section objects that hold those same
 * items, so edits made through the display reach sections. A key press is captured into the row's
 * draft and validated against the modifier rule and the other editable shortcuts; a save writes to
 * state and updates every row with that id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zoominator.App.Models;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

public partial class ShortcutKeysDialog : Window
{
    /// <summary>
    /// The dialog ShowFor last opened; the Closed handler clears it so a later call builds a new
    /// one.
    /// </summary>
    private static ShortcutKeysDialog? currentDialog;

    private readonly ZoominatorState state;
    private readonly List<ShortcutSectionViewModel> sections = new();

    private ShortcutKeysDialog(ZoominatorState state)
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        this.state = state;
        ReloadSections();
        // Must follow ReloadSections, because ApplyFilter copies sections; an empty filter shows
        // every section.
        ApplyFilter(string.Empty);
        FilterTextBox.Focus();
    }

    public static bool IsOpen { get; private set; }

    public static event EventHandler? OpenStateChanged;

    public static void ShowFor(Window? owner, ZoominatorState state)
    {
        // A dialog that still exists but is no longer visible falls through and is replaced.
        if (currentDialog is { IsVisible: true })
        {
            currentDialog.Activate();
            currentDialog.FilterTextBox.Focus();
            return;
        }

        var dialog = new ShortcutKeysDialog(state)
        {
            Owner = owner
        };
        currentDialog = dialog;
        // Set before ShowDialog because that call blocks until the window closes, so listeners see
        // IsOpen true for the whole time the dialog is up.
        SetIsOpen(true);
        dialog.Closed += (_, _) =>
        {
            currentDialog = null;
            SetIsOpen(false);
        };
        dialog.ShowDialog();
    }

    private static void SetIsOpen(bool isOpen)
    {
        // Raises OpenStateChanged only on a real change; the sender is null because the state is
        // static.
        if (IsOpen == isOpen)
        {
            return;
        }

        IsOpen = isOpen;
        OpenStateChanged?.Invoke(null, EventArgs.Empty);
    }

    private void ReloadSections()
    {
        sections.Clear();
        // Keeps the catalog's section order; the items built here are the ones edits and saves act
        // on.
        sections.AddRange(KeyboardShortcutCatalog.Create(state).Select(section => new ShortcutSectionViewModel(
            section.Title,
            section.Shortcuts.Select(entry => new ShortcutItemViewModel(entry)).ToList())));
    }

    private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
    {
        var filter = FilterTextBox.Text.Trim();
        // The text is trimmed first, so whitespace-only input counts as empty and shows the
        // placeholder.
        FilterPlaceholder.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter(filter);
    }

    private void ApplyFilter(string filter)
    {
        // A new list each time, so that WPF rebuilds the rows after ReloadSections refills sections.
        var filteredSections = sections.ToList();
        // A row stays if the filter appears, ignoring case, in its key text, its action or its
        // section's title, so a title match keeps the whole section; sections left with no rows
        // are dropped. For example, the filter "zoom" keeps every row of a section titled "Zoom"
        // and any row elsewhere whose action mentions zoom.
        if (!string.IsNullOrWhiteSpace(filter))
        {
            filteredSections = sections
                .Select(section => new ShortcutSectionViewModel(
                    section.Title,
                    section.Shortcuts.Where(shortcut =>
                        shortcut.Shortcut.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                        shortcut.Action.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                        section.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList()))
                .Where(section => section.Shortcuts.Count > 0)
                .ToList();
        }

        SectionsItemsControl.ItemsSource = filteredSections;
    }

    private void OnEditShortcutClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ShortcutItemViewModel item)
        {
            return;
        }

        // Only one row edits at a time: every other row, including rows hidden by the filter,
        // drops its draft first.
        foreach (var shortcut in sections.SelectMany(section => section.Shortcuts))
        {
            shortcut.CancelEdit();
        }

        item.BeginEdit();
    }

    private void OnShortcutPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ShortcutItemViewModel item)
        {
            return;
        }

        var key = GetEffectiveKey(e);
        // The last argument says whether this id needs a modifier; when the press can't form a
        // shortcut, EditShortcut keeps its previous value and only the rule message is shown.
        if (HotkeyGesture.TryCreateShortcut(
            Keyboard.Modifiers,
            key,
            out var gesture,
            KeyboardShortcutCatalog.RequiresModifier(item.Id)))
        {
            item.EditShortcut = gesture.DisplayText;
            // A gesture that parses is still checked for conflicts, and a non-empty message keeps
            // CanSave false.
            item.ValidationMessage = ValidateShortcut(item.Id, item.EditShortcut);
        }
        else
        {
            item.ValidationMessage = ModifierRuleMessage(item.Id);
        }

        // Handled on both paths so the key press never types into the box or reaches any other
        // handler.
        e.Handled = true;
    }

    private void OnCaptureTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The box appears when its row starts an edit and takes the keyboard, so the next key
        // press is captured rather than reaching the dialog's buttons.
        if (e.NewValue is true)
        {
            ((UIElement)sender).Focus();
        }
    }

    private void OnSaveShortcutClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ShortcutItemViewModel item)
        {
            return;
        }

        // Validated again at save against the current state; what gets stored is the parsed
        // gesture's display text rather than the raw draft.
        item.ValidationMessage = ValidateShortcut(state, item.Id, item.EditShortcut, out var normalizedShortcut);
        if (!string.IsNullOrEmpty(item.ValidationMessage))
        {
            return;
        }

        state.SetKeyboardShortcut(item.Id, normalizedShortcut);
        // Every row whose id matches, ignoring case, takes the new value, so any other row for the
        // same id stays in step.
        foreach (var shortcut in sections.SelectMany(section => section.Shortcuts)
                     .Where(shortcut => StringComparer.OrdinalIgnoreCase.Equals(shortcut.Id, item.Id)))
        {
            shortcut.ApplySavedShortcut(normalizedShortcut);
        }
    }

    private void OnCancelShortcutClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ShortcutItemViewModel item)
        {
            item.CancelEdit();
        }
    }

    private void OnResetShortcutsClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                this,
                "Reset all shortcut keys to their defaults?",
                "Reset shortcut keys",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Rebuilds the item view models from the reset state, then reapplies the current filter so
        // the display shows the new items.
        state.ResetKeyboardShortcuts();
        ReloadSections();
        ApplyFilter(FilterTextBox.Text.Trim());
    }

    private string ValidateShortcut(string id, string? shortcut)
    {
        return ValidateShortcut(state, id, shortcut, out _);
    }

    /// <summary>
    /// Returns an empty string when the shortcut is valid, otherwise a message. A parse failure
    /// returns the modifier rule and leaves normalizedShortcut as the input. A parsed shortcut's
    /// display text is compared, ignoring case, with every other editable entry in a fresh catalog,
    /// and the first match names its action, as in "Conflicts with Zoom in." The row's own id is
    /// excluded, so saving an unchanged shortcut is not a conflict.
    /// </summary>
    internal static string ValidateShortcut(ZoominatorState state, string id, string? shortcut, out string? normalizedShortcut)
    {
        normalizedShortcut = shortcut;
        if (!HotkeyGesture.TryParseShortcut(
            shortcut,
            out var gesture,
            KeyboardShortcutCatalog.RequiresModifier(id)))
        {
            return ModifierRuleMessage(id);
        }

        normalizedShortcut = gesture.DisplayText;
        // Copied to a local because an out parameter can't be captured by the lambda below.
        var normalized = normalizedShortcut;
        var existing = KeyboardShortcutCatalog.Create(state)
            .SelectMany(section => section.Shortcuts)
            .Where(entry => entry.IsEditable && entry.Id is not null && !StringComparer.OrdinalIgnoreCase.Equals(entry.Id, id))
            .FirstOrDefault(entry => StringComparer.OrdinalIgnoreCase.Equals(entry.Shortcut, normalized));
        return existing is null ? string.Empty : $"Conflicts with {existing.Action}.";
    }

    internal static string ModifierRuleMessage(string id)
    {
        return KeyboardShortcutCatalog.RequiresModifier(id)
            ? "Use at least one modifier and one non-modifier key."
            : "Use a non-modifier key, optionally with Ctrl, Alt, or Shift.";
    }

    private void OnDialogKeyDown(object sender, KeyEventArgs e)
    {
        // While any row is editing, Escape is left alone, so it can't close the dialog in the
        // middle of an edit.
        if (e.Key == Key.Escape && !sections.SelectMany(section => section.Shortcuts).Any(shortcut => shortcut.IsEditing))
        {
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// With an IME active or Alt held, WPF reports Key.ImeProcessed or Key.System and puts the real
    /// key in ImeProcessedKey or SystemKey; this returns the real key. For example, Alt+F arrives
    /// as Key.System with SystemKey F.
    /// </summary>
    internal static Key GetEffectiveKey(KeyEventArgs e)
    {
        return e.Key switch
        {
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.System => e.SystemKey,
            _ => e.Key
        };
    }

    public sealed class ShortcutSectionViewModel
    {
        public ShortcutSectionViewModel(string title, IReadOnlyList<ShortcutItemViewModel> shortcuts)
        {
            Title = title;
            Shortcuts = new System.Collections.ObjectModel.ObservableCollection<ShortcutItemViewModel>(shortcuts);
        }

        public string Title { get; }

        public System.Collections.ObjectModel.ObservableCollection<ShortcutItemViewModel> Shortcuts { get; }
    }

    /// <summary>
    /// Holds the saved Shortcut and a draft EditShortcut; each setter also announces the properties
    /// derived from it, such as CanSave, so bindings update.
    /// </summary>
    public sealed class ShortcutItemViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string? editShortcut;
        private bool isEditing;
        private string validationMessage = string.Empty;

        public ShortcutItemViewModel(KeyboardShortcutEntry entry)
        {
            // An entry with a null id gets an empty Id.
            Id = entry.Id ?? string.Empty;
            Shortcut = entry.Shortcut;
            Action = entry.Action;
            IsEditable = entry.IsEditable;
            editShortcut = entry.Shortcut;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; }

        public string Shortcut { get; private set; }

        public string Action { get; }

        public bool IsEditable { get; }

        public bool IsInstruction => !IsEditable;

        public string EditToolTip => IsEditable ? "Edit shortcut" : "This shortcut can't be edited";

        public bool IsEditing
        {
            get => isEditing;
            private set
            {
                isEditing = value;
                OnPropertyChanged(nameof(IsEditing));
                OnPropertyChanged(nameof(CanSave));
            }
        }

        public string? EditShortcut
        {
            get => editShortcut;
            set
            {
                editShortcut = value;
                OnPropertyChanged(nameof(EditShortcut));
                OnPropertyChanged(nameof(CanSave));
            }
        }

        public string ValidationMessage
        {
            get => validationMessage;
            set
            {
                validationMessage = value;
                OnPropertyChanged(nameof(ValidationMessage));
                OnPropertyChanged(nameof(HasValidationMessage));
                OnPropertyChanged(nameof(CanSave));
            }
        }

        public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

        /// <summary>
        /// Save is allowed only while editing, with no message showing and a non-blank draft.
        /// </summary>
        public bool CanSave => IsEditing && !HasValidationMessage && !string.IsNullOrWhiteSpace(EditShortcut);

        public void BeginEdit()
        {
            // Rows that can't be edited ignore BeginEdit and never enter edit mode.
            if (!IsEditable)
            {
                return;
            }

            EditShortcut = Shortcut;
            ValidationMessage = string.Empty;
            IsEditing = true;
        }

        public void CancelEdit()
        {
            // Restores the draft to the saved value and clears any message, so a cancelled edit
            // leaves no trace.
            EditShortcut = Shortcut;
            ValidationMessage = string.Empty;
            IsEditing = false;
        }

        public void ApplySavedShortcut(string shortcut)
        {
            Shortcut = shortcut;
            EditShortcut = shortcut;
            ValidationMessage = string.Empty;
            IsEditing = false;
            // Shortcut has a private setter that raises no notice of its own, so the change is
            // announced here.
            OnPropertyChanged(nameof(Shortcut));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
