using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Quatezo.Core;

namespace Quatezo.App;

/// <summary>One chat in the list: avatar paint, name, and the line under it.</summary>
public sealed class ChatRow : INotifyPropertyChanged
{
    public string Peer { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>One letter — what the tile's face shows.</summary>
    public string Initial { get; set; } = "";
    /// <summary>The face underneath the initial.</summary>
    public Brush? AvatarFill { get; set; }
    public Brush? InitialBrush { get; set; }
    public double InitialSize { get; set; } = 18;
    /// <summary>Chat id and photo path — the tile keeps its face until these change.</summary>
    public string AvatarKey { get; set; } = "";
    public ImageSource? AvatarPicture { get; set; }
    /// <summary>
    /// This is derived from AvatarPicture, so it only refreshes through the blanket change notice
    /// in Update.
    /// </summary>
    public Visibility PictureShown => AvatarPicture != null ? Visibility.Visible : Visibility.Collapsed;
    public bool Muted { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Assigns the fresh row's values in place and tells the view
    /// the same container now shows another state.</summary>
    public void Update(ChatRow fresh)
    {
        Title = fresh.Title;
        Preview = fresh.Preview;
        Time = fresh.Time;
        Unread = fresh.Unread;
        Muted = fresh.Muted;
        // Peer is never copied here. The row keeps the chat it was made for.
        if (fresh.AvatarKey != AvatarKey)
        {
            // The avatar changes only when its key does.
            (AvatarKey, Initial, AvatarFill, InitialBrush, InitialSize, AvatarPicture) =
                (fresh.AvatarKey, fresh.Initial, fresh.AvatarFill, fresh.InitialBrush, fresh.InitialSize, fresh.AvatarPicture);
        }
        // An empty property name tells bindings that every property changed, including the derived
        // Visibility ones.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
    }

    /// <summary>Empties the line under the name, as for a chat whose history is cleared.</summary>
    public void ClearSnippet()
    {
        Preview = "";
        Time = "";
        Unread = "";
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
    }

    public string Preview { get; set; } = "";
    public string Time { get; set; } = "";
    public string Unread { get; set; } = "";

    public Visibility MutedShown => Muted ? Visibility.Visible : Visibility.Collapsed;
    public Visibility UnreadShown => Unread.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public override string ToString() =>
        Unread.Length > 0 ? $"{Title}, {Unread}, {Preview}" : Title + ", " + Preview;
}
