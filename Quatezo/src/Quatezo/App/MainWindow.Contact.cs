/*
 * Builds the contact editor dialog and the contact details page shown in the settings host.
 * EditContact lays out name, ID, phone and email boxes in one form, checks the ID inside the
 * primary-button handler and, once confirmed, saves a changed copy of the contact through the
 * contact list on a background task. ShowContact fills SettingsHost with the contact's face,
 * handle and action buttons. The mute and block actions rebuild the page by calling ShowContact
 * again, so each label matches the new state.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Quatezo.Core;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns early when no contact list is loaded. existing is looked up by the incoming ID
    /// before any edit, so it is null for a contact not yet stored. Its ID is passed to Save as the
    /// former ID, and it is the one taken ID the duplicate check lets through.
    /// </summary>
    internal async Task EditContact(Contact contact, string message)
    {
      string id = contact.QuatezoId;
      Contact? existing = contacts?.Find(id);
      Contacts? list = contacts;
      if (list == null)
        return;

      StackPanel form = new() { Spacing = 12 };

      form.Children.Add(Heading(strings.T("Name")));
      TextBox name = new()
      {
        PlaceholderText = strings.T("Full name"),
        Text = contact.DisplayName ?? "",
        IsSpellCheckEnabled = false,
      };
      form.Children.Add(name);

      form.Children.Add(Heading(strings.T("Quatezo ID")));
      TextBox quatezoId = new()
      {
        PlaceholderText = id,
        Text = id,
        IsSpellCheckEnabled = false,
      };
      Label(quatezoId);
      form.Children.Add(quatezoId);

      // Each call appends its heading, rows and add link to form, so phones come before emails and
      // both sit above the error text. The returned lists stay live, so rows added or removed
      // later are reflected when the dialog is saved.
      List<TextBox> phones = Values("Phone", "+15551234567", "Add a phone",
          Contact.List(contact.Phones), "contact.phone");
      List<TextBox> emails = Values("Email", "name@example.com", "Add an email",
          Contact.List(contact.Emails), "contact.email");

      // Starts visible only when the caller passes a non-empty message, such as the reason from an
      // earlier attempt.
      TextBlock error = new()
      {
        Text = message,
        Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible,
        Foreground = (Brush)Root.Resources["SystemFillColorCriticalBrush"],
        TextWrapping = TextWrapping.Wrap,
      };
      form.Children.Add(error);

      ContentDialog dialog = new()
      {
        Title = strings.T("New contact"),
        Content = form,
        PrimaryButtonText = strings.T("Edit"),
        CloseButtonText = strings.T("Cancel"),
        XamlRoot = Root.XamlRoot,
        RequestedTheme = Root.ActualTheme,
      };

      // Runs on each Edit click and cancels the close while the ID is rejected, so the dialog only
      // returns Primary with an accepted ID; it also overwrites the captured id that the save step
      // reads. Example: " @@Alice_1" trims to "@@Alice_1", loses every leading @ to become
      // "Alice_1", and lowercases to "alice_1". It then passes the 1–24 character a-z0-9_ check
      // and is refused only if a different stored contact already has it.
      dialog.PrimaryButtonClick += (_, e) =>
      {
        id = quatezoId.Text.Trim().TrimStart('@').ToLowerInvariant();
        string? taken = id.Length is < 1 or > 24 || !id.All(ch => ch is
                (>= 'a' and <= 'z') or
                (>= '0' and <= '9') or
                '_')
            ? strings.T("Invalid quatezoId format. Must be 1–24 lowercase Latin letters, digits, and underscores (a-z0-9_).")
            : id != existing?.QuatezoId && list.Find(id) != null
                ? strings.T(
                    "A contact with Quatezo ID %@ already exists. Please use a different ID or edit the existing contact.",
                    id)
                : null;
        error.Text = taken ?? "";
        error.Visibility = taken == null ? Visibility.Collapsed : Visibility.Visible;
        e.Cancel = taken != null;
      };

      if (await dialog.ShowAsync() == ContentDialogResult.Primary)
      {
        // Phones and emails are trimmed; Contact.Stored drops the blank boxes.
        contact = contact with
        {
          QuatezoId = id,
          GivenName = name.Text.Trim(),
          Phones = Contact.Stored(phones.Select(box => box.Text.Trim())),
          Emails = Contact.Stored(emails.Select(box => box.Text.Trim())),
        };
        // Save runs off the UI thread and is awaited, so EditContact finishes only after the list
        // has taken the contact.
        await Task.Run(() => list.Save(contact, existing?.QuatezoId));
      }

      // One entry per item: a text box with a delete button beside it.
      List<TextBox> Values(string heading, string placeholder, string add,
          IReadOnlyList<string> values, string automationId)
      {
        form.Children.Add(Heading(strings.T(heading)));
        StackPanel rows = new() { Spacing = 6 };
        List<TextBox> boxes = [];

        // Each row's box is numbered by how many boxes exist when it is made, for example
        // contact.phone.0 and then contact.phone.1.
        void Row(string value)
        {
          Grid line = new() { ColumnSpacing = 6 };
          line.ColumnDefinitions.Add(
              new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
          line.ColumnDefinitions.Add(
              new ColumnDefinition { Width = GridLength.Auto });
          TextBox box = new()
          {
            PlaceholderText = strings.T(placeholder),
            Text = value,
            IsSpellCheckEnabled = false,
          };
          AutomationProperties.SetAutomationId(box,
              automationId + "." + boxes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
          Button remove = new()
          {
            Content = new FontIcon
            {
              Glyph = "\uE74D",
              FontSize = 12,
            },
            Foreground = NotSentBrush,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
          };
          // Removes the row from the screen and its box from the returned list together, so a
          // deleted row's text is not saved.
          remove.Click += (_, _) =>
          {
            rows.Children.Remove(line);
            boxes.Remove(box);
          };
          Grid.SetColumn(remove, 1);
          line.Children.Add(box);
          line.Children.Add(remove);
          rows.Children.Add(line);
          boxes.Add(box);
        }

        foreach (string value in values)
          Row(value);
        form.Children.Add(rows);

        HyperlinkButton more = new()
        {
          Content = strings.T(add),
          Padding = new Thickness(0),
        };
        // Adds an empty row. Rows left blank are dropped when saving.
        more.Click += (_, _) => Row("");
        form.Children.Add(more);
        return boxes;
      }
    }

    /// <summary>The ID box's accessible name.</summary>
    void Label(TextBox box) => AutomationProperties.SetName(box, strings!.T("Quatezo ID"));

    /// <summary>Takes the page off the chat pane, leaving what lies under it.</summary>
    void ShowNothingOpen() => SettingsHost.Visibility = Visibility.Collapsed;

    // The contact page's shortcuts: "modifiers+key" as Platform.SetShortcut reads them.
    const string ChatShortcut = "Control+M", AudioCallShortcut = "Control+Shift+C", VideoCallShortcut = "Control+Shift+V",
        MuteShortcut = "Control+Shift+M", ReportShortcut = "Control+Shift+R";

    /// <summary>
    /// Replaces whatever page SettingsHost holds, and every call rebuilds the page from scratch for
    /// c's ID.
    /// </summary>
    void ShowContact(Contact c)
    {
      var details = SettingsPage(c.DisplayName ?? c.QuatezoId);
      details.Children.Add(Face(c.QuatezoId));
      details.Children.Add(Text("@" + c.QuatezoId, 14, 0.7));

      details.Children.Add(Heading(strings.T("Actions")));
      StackPanel actions = new()
      {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
      };

      // A missing session counts as not muted. The value is fixed for this build of the page, so
      // the mute button rebuilds the page after toggling.
      bool muted = session?.Chats.IsMuted(c.QuatezoId) == true;
      Button chatButton = Platform.Current.Button(
          Segoe.IconGlyph(Segoe.Chat), () =>
          {
            ShowTab("chats");
            OpenChat(c.QuatezoId);
          },
          strings.T("Chat"), textByIcon: true);
      Button callButton = Platform.Current.Button(
          Segoe.IconGlyph(Segoe.Call), () => StartCall(c.QuatezoId, "audio"),
          strings.T("Audio call"), textByIcon: true);
      Button videoButton = Platform.Current.Button(
          Segoe.IconGlyph(Segoe.VideoCall), () => StartCall(c.QuatezoId, "video"),
          strings.T("Video call"), textByIcon: true);
      actions.Children.Add(chatButton);
      actions.Children.Add(callButton);
      actions.Children.Add(videoButton);
      Button muteButton = Platform.Current.Button(
          Segoe.IconGlyph(Segoe.Mute), () =>
          {
            session?.Chats.SetMuted(c.QuatezoId, !muted);
            ShowContact(c);
          }, strings.T("Mute"), textByIcon: true);
      actions.Children.Add(muteButton);

      // The block button appears only while the contact list is loaded, and its label comes from
      // the block state read now. After toggling, the page is rebuilt so the label flips.
      if (contacts != null)
      {
        bool blocked = contacts.IsBlocked(c.QuatezoId);
        actions.Children.Add(
            Platform.Current.Button(Segoe.IconGlyph(Segoe.Block), async () =>
            {
              await ToggleBlock(c.QuatezoId, blocked);
              ShowContact(c);
            },
                blocked ? strings.T("Unblock") : strings.T("Block"), textByIcon: true));
      }

      actions.Children.Add(
          Platform.Current.Button(Segoe.IconGlyph(Segoe.Edit),
              async () => await ContactDialog(c, ""), strings
              .T("Edit this contact")));
      Button reportButton = Platform.Current.Button(Segoe.IconGlyph(Segoe.Report),
          () => Report(new ReportSubject(ReportTarget.User, c.QuatezoId, null, null), c.QuatezoId, null),
          strings.T("Report"), textByIcon: true);
      actions.Children.Add(reportButton);
      actions.Children.Add(
          Platform.Current.Button(Segoe.IconGlyph(Segoe.Delete), async () =>
          {
            ContentDialog confirm = new()
            {
              Title = strings.T("Delete Contact"),
              Content = strings.T("Are you sure you want to delete this contact?"),
              PrimaryButtonText = strings.T("Delete"),
              CloseButtonText = strings.T("Cancel"),
              XamlRoot = Root.XamlRoot,
              RequestedTheme = Root.ActualTheme,
            };
            // Only a confirmed delete clears and hides the page. Cancelling leaves the contact
            // page open.
            if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            {
              contacts?.Delete(c.QuatezoId);
              SettingsHost.Content = null;
              ShowNothingOpen();
            }
          },
              strings.T("Delete"), textByIcon: true));
      // Shortcuts are attached once all buttons exist. The edit, block and delete buttons get
      // none.
      Platform.Current.SetShortcut(reportButton, ReportShortcut);
      Platform.Current.SetShortcut(chatButton, ChatShortcut);
      Platform.Current.SetShortcut(callButton, AudioCallShortcut);
      Platform.Current.SetShortcut(videoButton, VideoCallShortcut);
      Platform.Current.SetShortcut(muteButton, MuteShortcut);
      details.Children.Add(actions);

      SettingsHost.Content = details;
      SettingsHost.Visibility = Visibility.Visible;
    }
}
