/*
 * Holds the state of a modal editor for store users and their PINs, together with the loaded user
 * list, and raises change notifications so WPF bindings update. A caller opens the editor with
 * OpenCreate, OpenPin or OpenStatus, each of which resets the fields through ResetEditor before
 * showing it. The bound visibilities, titles and button text are all computed from EditorMode,
 * Role, Username, SelectedUser and Saving. The caller checks Validate before submitting, brackets
 * its own API call with SetSaving, and finishes with CloseEditor. Only LoadAsync calls the API,
 * through the client it is given.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;

namespace MelreVo;

/// <summary>
/// Mutable state for the manager-facing PIN, access and store-user workflow.
/// The owning window remains responsible for API calls while this class owns
/// observable editor presentation and validation state.
/// </summary>
public sealed class WorkforceWorkflow : ObservableViewModel
{
    /// <summary>
    /// Holds "create", "pin", "disable" or "enable". Every computed label switches on it, and the
    /// text properties fall back to the create wording for any other value.
    /// </summary>
    private string editorMode = "create";
    private bool editorOpen;
    private bool saving;
    private WorkforceUserSummary? selectedUser;
    private string name = "";
    private string username = "";
    private string role = "tech";
    private string temporaryPassword = "";
    private string pin = "";
    private string confirmPin = "";
    private string message = "";

    public ObservableCollection<WorkforceUserSummary> Users { get; } = [];
    public ObservableCollection<WorkforceRoleOption> RoleOptions { get; } = [];

    public bool EditorOpen
    {
        get => editorOpen;
        private set
        {
            // EditorVisibility is computed from EditorOpen, so its notification is raised only
            // when the stored value actually changes.
            if (SetProperty(ref editorOpen, value)) OnPropertyChanged(nameof(EditorVisibility));
        }
    }

    public Visibility EditorVisibility => EditorOpen ? Visibility.Visible : Visibility.Collapsed;

    public bool Saving
    {
        get => saving;
        private set => SetProperty(ref saving, value);
    }

    public string EditorMode
    {
        get => editorMode;
        private set => SetProperty(ref editorMode, value);
    }

    public WorkforceUserSummary? SelectedUser
    {
        get => selectedUser;
        private set => SetProperty(ref selectedUser, value);
    }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public string Username
    {
        get => username;
        set
        {
            // SignInFieldsVisibility depends on Username, so typing the first non-blank character
            // reveals the sign-in fields in create mode.
            if (SetProperty(ref username, value)) RefreshEditorPresentation();
        }
    }

    public string Role
    {
        get => role;
        set
        {
            // Choosing "manager" shows the sign-in fields even while Username is still empty.
            if (SetProperty(ref role, value)) RefreshEditorPresentation();
        }
    }

    public string TemporaryPassword
    {
        get => temporaryPassword;
        set => SetProperty(ref temporaryPassword, value);
    }

    public string Pin
    {
        get => pin;
        set => SetProperty(ref pin, value);
    }

    public string ConfirmPin
    {
        get => confirmPin;
        set => SetProperty(ref confirmPin, value);
    }

    public string Message
    {
        get => message;
        set
        {
            if (SetProperty(ref message, value)) OnPropertyChanged(nameof(MessageVisibility));
        }
    }

    public Visibility MessageVisibility =>
        string.IsNullOrWhiteSpace(Message) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CreateFieldsVisibility =>
        EditorMode == "create" ? Visibility.Visible : Visibility.Collapsed;

    public Visibility PinFieldsVisibility =>
        EditorMode is "create" or "pin" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Shown in create mode when the role is manager or a username has been typed. A tech with no
    /// username keeps them hidden, which matches Validate, since it asks for a temporary password
    /// only once a username is present.
    /// </summary>
    public Visibility SignInFieldsVisibility =>
        EditorMode == "create"
        && (Role == "manager" || !string.IsNullOrWhiteSpace(Username))
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility StatusConfirmationVisibility =>
        EditorMode is "enable" or "disable" ? Visibility.Visible : Visibility.Collapsed;

    public string EditorEyebrow =>
        EditorMode switch
        {
            "pin" => "POS PIN SECURITY",
            "disable" => "DISABLE STORE ACCESS",
            "enable" => "RESTORE STORE ACCESS",
            _ => "NEW STORE USER"
        };

    public string EditorTitle =>
        EditorMode switch
        {
            "pin" => $"Set PIN for {SelectedUser?.Name}",
            "disable" => $"Disable {SelectedUser?.Name}?",
            "enable" => $"Enable {SelectedUser?.Name}?",
            _ => "Create a store user"
        };

    public string EditorSubtitle =>
        EditorMode switch
        {
            "pin" => "Choose a unique four-digit PIN. The existing PIN is never displayed.",
            "disable" => "This immediately blocks login and removes active sessions. Historical orders and time records remain intact.",
            "enable" => "This restores login access using the user’s existing credentials and PIN.",
            _ => "Create a technician or advisor for this store. Main owners can also create managers."
        };

    /// <summary>
    /// Depends on Saving as well as EditorMode. Saving's setter notifies only itself, so SetSaving
    /// raises this change explicitly.
    /// </summary>
    public string PrimaryActionText => Saving
        ? "Saving…"
        : EditorMode switch
        {
            "pin" => "Save PIN",
            "disable" => "Disable User",
            "enable" => "Enable User",
            _ => "Create User"
        };

    public void Clear()
    {
        Users.Clear();
        CloseEditor();
    }

    /// <summary>
    /// Empties the list before awaiting, so bindings show no users while the request runs.
    /// ConfigureAwait(true) resumes on the captured context, keeping the collection updates on the
    /// UI thread. A cancelled or failed call leaves the list empty and rethrows to the caller.
    /// </summary>
    public async Task<int> LoadAsync(ITechApiClient api, CancellationToken cancellationToken)
    {
        Users.Clear();
        var users = await api.GetOwnerWorkforceAsync(cancellationToken).ConfigureAwait(true);
        foreach (var user in users) Users.Add(user);
        return Users.Count;
    }

    /// <summary>
    /// ResetEditor clears RoleOptions first, so the options are rebuilt on each open, and the
    /// manager option is added only when canCreateManagers is true.
    /// </summary>
    public void OpenCreate(bool canCreateManagers)
    {
        ResetEditor("create", null);
        RoleOptions.Add(new("tech", "Technician"));
        RoleOptions.Add(new("advisor", "Service Advisor"));
        if (canCreateManagers) RoleOptions.Add(new("manager", "Manager"));
        Role = "tech";
        EditorOpen = true;
        // Needed because EditorMode's setter notifies only itself, not the titles and visibilities
        // derived from it.
        RefreshEditorPresentation();
    }

    public void OpenPin(WorkforceUserSummary user)
    {
        ResetEditor("pin", user);
        EditorOpen = true;
        RefreshEditorPresentation();
    }

    public void OpenStatus(WorkforceUserSummary user)
    {
        // An active user opens the disable confirmation, and an inactive user opens the enable
        // one.
        ResetEditor(user.IsActive ? "disable" : "enable", user);
        EditorOpen = true;
        RefreshEditorPresentation();
    }

    /// <summary>
    /// Clears only the secret fields, the message and the selection. EditorMode, Name, Username and
    /// Role keep their values until the next Open call resets them.
    /// </summary>
    public void CloseEditor()
    {
        EditorOpen = false;
        Saving = false;
        Message = "";
        Pin = "";
        ConfirmPin = "";
        TemporaryPassword = "";
        SelectedUser = null;
        RefreshEditorPresentation();
    }

    public void SetSaving(bool value)
    {
        Saving = value;
        OnPropertyChanged(nameof(PrimaryActionText));
    }

    /// <returns>A non-empty validation message when the editor is not ready to submit.</returns>
    public string? Validate()
    {
        // Checks run in a fixed order and return the first failure only, so a create with no name
        // reports the name before any PIN problem.
        if (EditorMode == "create" && string.IsNullOrWhiteSpace(Name))
            return "Enter the user’s name.";
        if (EditorMode == "create" && Role == "manager" && string.IsNullOrWhiteSpace(Username))
            return "A manager username is required.";
        // Any non-blank username turns on sign-in, and then a temporary password of at least six
        // characters, spaces included, is required.
        if (EditorMode == "create"
            && !string.IsNullOrWhiteSpace(Username)
            && TemporaryPassword.Length < 6)
            return "The temporary password must be at least six characters when username sign-in is enabled.";
        if (EditorMode is "create" or "pin")
        {
            // Requires exactly four ASCII digits: "0123" passes, while "123" and "12345" fail. The
            // disable and enable modes skip the PIN checks entirely.
            if (!Regex.IsMatch(Pin, "^[0-9]{4}$"))
                return "Enter a four-digit PIN.";
            if (!string.Equals(Pin, ConfirmPin, StringComparison.Ordinal))
                return "The PIN confirmation does not match.";
        }
        return null;
    }

    /// <summary>
    /// Assigns through the property setters so each change raises its notification. EditorMode is
    /// set first, so any refresh triggered by the Username setter already sees the new mode.
    /// </summary>
    private void ResetEditor(string mode, WorkforceUserSummary? user)
    {
        EditorMode = mode;
        SelectedUser = user;
        Name = "";
        Username = "";
        TemporaryPassword = "";
        Pin = "";
        ConfirmPin = "";
        Message = "";
        RoleOptions.Clear();
    }

    /// <summary>
    /// Raises notices for every computed property, because none of them has a setter to raise its
    /// own. EditorTitle also reads SelectedUser, whose setter does not notify it.
    /// </summary>
    private void RefreshEditorPresentation()
    {
        OnPropertyChanged(nameof(CreateFieldsVisibility));
        OnPropertyChanged(nameof(PinFieldsVisibility));
        OnPropertyChanged(nameof(SignInFieldsVisibility));
        OnPropertyChanged(nameof(StatusConfirmationVisibility));
        OnPropertyChanged(nameof(EditorEyebrow));
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(EditorSubtitle));
        OnPropertyChanged(nameof(PrimaryActionText));
    }
}
