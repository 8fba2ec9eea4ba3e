using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;

namespace Quatezo.App;

/// <summary>
/// A contact's page and form, with the form builders they use; the contacts come from the session's
/// Contacts, which syncs them with the server.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The signed-in account's own ID.</summary>
    string user => session?.Account ?? vault.User ?? "";

    /// <summary>
    /// The contacts tab: the address book filtered by the search text (name or ID); the server's
    /// user search for the same text fills the people list under it (ShowPeople).
    /// </summary>
    void ShowContacts()
    {
        PeoplePanel.Visibility = Visibility.Collapsed;
        if (tab != "contacts") return;
        var all = contacts?.All() ?? [];
        var query = SearchBox.Text.Trim();
        var shown = all.Where(c => (c.DisplayName ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase) || c.QuatezoId.Contains(ContactId(query), StringComparison.Ordinal)).ToList();
        ContactList.ItemsSource = shown.Select(c => Avatar(new ChatRow { Peer = c.QuatezoId, Title = c.DisplayName ?? c.QuatezoId, Preview = "@" + c.QuatezoId })).ToList();
        ContactsEmpty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ContactsEmptyTitle.Text = all.Count == 0 ? strings!.T("No contacts yet") : strings!.T("No Results");
        ContactsEmptyHint.Text = all.Count == 0 ? "" : strings.T("No contacts matching \"%@\"", query);
        if (ContactId(query).Length > 0) client?.SearchUsers(ContactId(query));
    }

    /// <summary>The accounts a user search found (UserSearchResult {"query","users":[{"username"}]}), while its text is still the one searched.</summary>
    void ShowPeople(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (tab != "contacts" || doc.RootElement.Str("query") != ContactId(SearchBox.Text)) return;
        PeopleList.Items.Clear();
        if (doc.RootElement.TryGetProperty("users", out var users))
            foreach (var u in users.EnumerateArray())
                if (u.Str("username") is { } peer && peer != user)
                    PeopleList.Items.Add(Avatar(new ChatRow { Peer = peer, Title = Name(peer), Preview = "@" + peer }));
        PeopleTitle.Text = strings!.T("People");
        PeoplePanel.Visibility = PeopleList.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void ContactList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ChatRow row && contacts?.Find(row.Peer) is { } c) ShowContact(c);
    }

    /// <summary>A person found by the search is offered as a new contact with their ID filled in.</summary>
    async void PeopleList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ChatRow row) await ContactDialog(contacts?.Find(row.Peer), row.Peer);
    }

    static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new(0, 8, 0, 0) };

    static TextBlock Footnote(string text) =>
        new() { Text = text, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };

    /// <summary>A text box of a form, added to it, named by its placeholder.</summary>
    static TextBox FormBox(Panel form, string header, string? value, string automationId)
    {
        var box = new TextBox { PlaceholderText = header, Text = value ?? "", IsSpellCheckEnabled = false };
        AutomationProperties.SetAutomationId(box, automationId);
        form.Children.Add(box);
        return box;
    }

    /// <summary>
    /// A heading and one box per value, each with a remove button, and a link that adds an empty box.
    /// The list returned follows the boxes as they are added and removed.
    /// </summary>
    List<TextBox> ListFields(Panel form, string heading, string label, string add, IReadOnlyList<string> values, string automationId)
    {
        form.Children.Add(Heading(strings!.T(heading)));
        var rows = new StackPanel { Spacing = 6 };
        List<TextBox> boxes = [];
        void Row(string value)
        {
            var box = new TextBox { PlaceholderText = strings.T(label), Text = value, IsSpellCheckEnabled = false };
            AutomationProperties.SetAutomationId(box, automationId + "." + boxes.Count.ToString(CultureInfo.InvariantCulture));
            var remove = IconButton("\uE74D");
            var line = Columns(Star, Auto);
            line.Children.Add(At(box, 0, 0));
            line.Children.Add(At(remove, 0, 1));
            remove.Click += (_, _) =>
            {
                rows.Children.Remove(line);
                boxes.Remove(box);
            };
            rows.Children.Add(line);
            boxes.Add(box);
        }
        foreach (var value in values) Row(value);
        form.Children.Add(rows);
        var more = new HyperlinkButton { Content = strings.T(add), Padding = new(0) };
        more.Click += (_, _) => Row("");
        form.Children.Add(more);
        return boxes;
    }

    /// <summary>
    /// The Quatezo ID box of a form, after an @. <paramref name="excluded"/> is the ID the form cannot
    /// take (the account itself, or the chat a message comes from): typing it says so under the box.
    /// </summary>
    (TextBox, StackPanel) IdField(string excluded)
    {
        var box = new TextBox { PlaceholderText = strings!.T("Quatezo ID"), IsSpellCheckEnabled = false };
        var hint = Footnote(strings.T("This ID cannot be chosen here"));
        hint.Visibility = Visibility.Collapsed;
        box.TextChanged += (_, _) => hint.Visibility = ContactId(box.Text) == excluded ? Visibility.Visible : Visibility.Collapsed;
        var line = Columns(Auto, Star);
        line.Children.Add(At(new TextBlock { Text = "@", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0) }, 0, 0));
        line.Children.Add(At(box, 0, 1));
        return (box, Stack(Orientation.Vertical, line, hint));
    }

    /// <summary>A typed ID as it is kept: no spaces around it, no leading @, lower case.</summary>
    static string ContactId(string typed) => typed.Trim().TrimStart('@').ToLowerInvariant();

    /// <summary>
    /// The ID of the form when it can be saved; otherwise the error says why and the dialog stays
    /// open. The format is checked before uniqueness, and the contact's own current ID is not taken.
    /// The account's own ID, which the form's hint already refuses, is not accepted either.
    /// </summary>
    string AcceptedContactId(TextBox box, TextBlock error, Contact? existing, Contacts list, ContentDialogButtonClickEventArgs args)
    {
        var id = ContactId(box.Text);
        var taken = id.Length is < 1 or > 24 || !id.All(ch => ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_')
            ? strings!.T("Invalid quatezoId format. Must be 1–24 lowercase Latin letters, digits, and underscores (a-z0-9_).")
            : id == user ? strings!.T("This ID cannot be chosen here")
            : id != existing?.QuatezoId && list.Find(id) != null
                ? strings!.T("A contact with Quatezo ID %@ already exists. Please use a different ID or edit the existing contact.", id)
                : null;
        error.Text = taken ?? "";
        error.Visibility = taken == null ? Visibility.Collapsed : Visibility.Visible;
        args.Cancel = taken != null;
        return id;
    }

    /// <summary>A form's text, or null when it is blank.</summary>
    static string? Optional(string text) => text.Trim() is { Length: > 0 } t ? t : null;

    /// <summary>Saves a contact; one whose ID was changed in the form leaves its old ID to be deleted.</summary>
    static void SaveContact(Contacts list, Contact contact) =>
        list.Save(contact, list.All().FirstOrDefault(c => c.Id == contact.Id)?.QuatezoId);

    /// Creates a new contact, or edits an existing one, in a scrolling form dialog.
    private async Task ContactDialog(Contact? existing, string prefill)
    {
        // Works on a local copy so the list validated against and saved into stays the same while
        // the dialog is awaited.
        var list = contacts;
        if (list == null) return;

        StackPanel form = new() { Spacing = 8, Width = 380 };
        form.Children.Add(Heading(strings.T("Quatezo ID")));
        (TextBox quatezoId, StackPanel idRow) = IdField(user);
        quatezoId.Text = existing?.QuatezoId ?? prefill;
        AutomationProperties.SetAutomationId(quatezoId, "contact.quatezoId");
        form.Children.Add(idRow);
        TextBlock error = new() { Foreground = NotSentBrush, TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        form.Children.Add(error);
        form.Children.Add(Footnote(strings.T("Format: 1–24 lowercase Latin letters, digits, and underscores (a-z0-9_)")));

        form.Children.Add(Heading(strings.T("Name")));
        TextBox given = FormBox(form, strings.T("Given Name"), existing?.GivenName, "contact.given");
        TextBox family = FormBox(form, strings.T("Family Name"), existing?.FamilyName, "contact.family");
        TextBox middle = FormBox(form, strings.T("Middle Name"), existing?.MiddleName, "contact.middle");

        form.Children.Add(Heading(strings.T("Work")));
        TextBox organization = FormBox(form, strings.T("Organization"), existing?.Organization, "contact.organization");
        TextBox job = FormBox(form, strings.T("Job Title"), existing?.JobTitle, "contact.job");

        List<TextBox> phones = ListFields(form, "Phone Numbers", "Phone", "Add Phone", Contact.List(existing?.Phones), "contact.phone");
        List<TextBox> emails = ListFields(form, "Email Addresses", "Email", "Add Email", Contact.List(existing?.Emails), "contact.email");

        form.Children.Add(Heading(strings.T("Notes")));
        TextBox notes = FormBox(form, strings.T("Notes"), existing?.Notes, "contact.notes");
        notes.AcceptsReturn = true;
        notes.TextWrapping = TextWrapping.Wrap;
        notes.MinHeight = 80;

        ContentDialog dialog = new()
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T(existing == null ? "New Contact" : "Edit Contact"),
            Content = new ScrollViewer { Content = form, MaxHeight = 560 },
            PrimaryButtonText = strings.T("Save"),
            CloseButtonText = strings.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        string id = "";
        // The handler validates the ID and can set args.Cancel to keep the dialog open; id keeps
        // the last accepted value.
        dialog.PrimaryButtonClick += (_, args) => id = AcceptedContactId(quatezoId, error, existing, list, args);

        bool saved = await dialog.ShowAsync() == ContentDialogResult.Primary;
        // Whatever search the ID field started is dropped however the dialog closes.
        idSearch = null;
        if (!saved) return;

        // A new contact gets a fresh GUID key; an existing one keeps all fields not listed here
        // through the with copy.
        Contact contact = (existing ?? new Contact(Guid.NewGuid().ToString(), id, null, null, null, null, null, null, null, null, 0L, null, null)) with
        {
            QuatezoId = id,
            GivenName = Optional(given.Text),
            FamilyName = Optional(family.Text),
            MiddleName = Optional(middle.Text),
            Organization = Optional(organization.Text),
            JobTitle = Optional(job.Text),
            Phones = Contact.Stored(phones.Select(box => box.Text.Trim())),
            Emails = Contact.Stored(emails.Select(box => box.Text.Trim())),
            Notes = Optional(notes.Text)
        };
        // Saving runs off the UI thread; the contacts tab is refreshed afterwards only if it is
        // still selected.
        await Task.Run(() => SaveContact(list, contact));

        if (tab == "contacts")
        {
            Contact? shown = list.Find(id);
            if (shown != null) ShowContact(shown);
        }
    }

    /// <summary>
    /// The blocked argument is the current state, so passing true unblocks.
    /// </summary>
    internal async Task ToggleBlock(string peer, bool blocked)
    {
      Contacts? list = contacts;
      if (list == null)
        return;
      await Task.Run(() => list.SetBlocked(peer, !blocked));
    }
}
