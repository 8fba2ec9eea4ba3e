using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Quatezo.Core;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    private Transcriber? transcriber;

    private Transcriber Speech => transcriber ??= new(Path.Combine(AppLog.Folder, "speech"), () => AppSettings.SpeechModelAddress, TranscriptLanguages);

    /// <summary>The languages the user speaks to be transcribed. An empty setting sets no limit:
    /// recognition then detects the language among all the model knows.</summary>
    private IReadOnlyList<string> TranscriptLanguages() => AppSettings.TranscriptionLanguages;

    /// <summary>A language's name in the interface language, or its code when no culture has it.</summary>
    private static string LanguageName(string code)
    {
        try { return CultureInfo.GetCultureInfo(code, predefinedOnly: true).DisplayName; }
        catch (CultureNotFoundException) { return code; }
    }

    /// <summary>The Voice to Text page: the speech model, the transcription languages and the phrase test.</summary>
    private StackPanel VoicePage()
    {
        var page = SettingsPage(strings!.T("Voice to Text"));
        var voice = new VoiceSettings
        {
            owner = this,
            model = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch },
            languages = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch },
            say = new Button { Content = strings.T("Say a Phrase") },
            result = new TextBlock { TextWrapping = TextWrapping.Wrap },
            detail = new TextBlock { Opacity = 0.6 },
        };
        voice.say.Click += voice.SayClicked;
        page.Loaded += voice.Subscribe;
        page.Unloaded += voice.Unsubscribe;
        // Leaving the page ends a running test, so the microphone is not kept.
        page.Unloaded += (_, _) => voice.Stop();
        voice.ShowModel();
        voice.ShowLanguages();
        page.Children.Add(voice.model);
        page.Children.Add(new TextBlock { Text = strings.T("Transcription Languages"), Opacity = 0.6 });
        page.Children.Add(voice.languages);
        page.Children.Add(voice.say);
        page.Children.Add(voice.result);
        page.Children.Add(voice.detail);
        return page;
    }

    /// <summary>The voice settings: the downloaded model, the transcription languages
    /// and the recording test.</summary>
    private sealed partial class VoiceSettings
    {
        public MainWindow owner = null!;
        public ContentControl model = null!;
        public ContentControl languages = null!;
        public DispatcherQueueTimerHolder? limit;
        public DiagnosticTest? test;
        public Button say = null!;
        public TextBlock result = null!;
        public TextBlock detail = null!;

        /// <summary>Redraws the voice settings' downloaded model, from where it is in the download.</summary>
        internal void ShowModel()
        {
            // The download shows its percent beside Cancel; a ready model offers Delete in the
            // not-sent colour; any other state offers Download.
            UIElement action = owner.Speech.Model switch
            {
                Transcriber.ModelState.Downloading => TextBefore($"{owner.Speech.ModelPercent}%", Action(owner.strings.T("Cancel"), owner.Speech.CancelDownload, null)),
                Transcriber.ModelState.Ready => Action(owner.strings.T("Delete"), owner.Speech.DeleteModel, owner.NotSentBrush),
                _ => Action(owner.strings.T("Download"), owner.Speech.DownloadModel, null),
            };
            // The row's status text is passed as null rather than empty when the model is not
            // ready.
            var state = owner.Speech.Model == Transcriber.ModelState.Ready ? owner.strings.T("Ready") : "";
            model.Content = Group(owner.Row("ggml-small-q8_0.bin", action, null, null, null, false, null, state.Length > 0 ? state : null));
        }

        /// <summary>Redraws the transcription languages list — each one's delete button,
        /// and the row that opens the language chooser — from the setting.</summary>
        internal void ShowLanguages()
        {
            var rows = new List<UIElement>();
            foreach (var language in owner.TranscriptLanguages())
            {
                var remove = new Button { Content = new FontIcon { Glyph = "\uE74D", FontSize = 12 } };
                remove.Padding = new Thickness(6);
                remove.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                remove.BorderThickness = new Thickness(0);
                // Each button removes only its own language, re-reading the setting at click time
                // so earlier removals are kept.
                remove.Click += (_, _) => RemoveLanguage(language);
                rows.Add(owner.Row(LanguageName(language), remove, null, null, null, false, null, null));
            }
            rows.Add(owner.Row(owner.strings.T("Add Language…"), null, AddLanguage, null, owner.SendButton.Background, false,
                "voiceToText.add", null));
            // The add row is always last, so an empty language list still shows a way to add one.
            languages.Content = Group(rows);
        }

        /// <summary>Asks for a language and appends it to the transcription languages.</summary>
        async void AddLanguage()
        {
            var picked = await owner.PickLanguage();
            // A null pick means the chooser closed without a choice, and the setting is left
            // alone.
            if (picked == null) return;
            // The new language goes at the end; nothing here stops a language already in the list
            // from being added again.
            AppSettings.TranscriptionLanguages = [.. owner.TranscriptLanguages(), picked];
            ShowLanguages();
        }

        /// <summary>Stops a running test, downloads a missing model, or records a new test
        /// that stops itself after ten seconds.</summary>
        internal async void SayClicked(object sender, RoutedEventArgs e)
        {
            // While a test is running the same button stops it, whatever the model state.
            if (test != null) await RecognizeAsync();
            else if (owner.Speech.Model != Transcriber.ModelState.Ready) owner.Speech.DownloadModel();
            else
            {
                result.Text = detail.Text = "";
                // Any other running diagnostic is stopped first, since the window holds only one
                // diagnostic at a time.
                owner.StopDiagnostic(false);
                owner.diagnostic = test = new();
                // A non-null result is an error message; the test is dropped so the next click
                // starts afresh instead of trying to stop it.
                if (await owner.StartDiagnosticRecording(test) is { } error)
                {
                    test = null;
                    result.Text = error;
                    return;
                }
                say.Content = owner.strings.T("Stop");
                // The timer ends the recording after ten seconds if the user has not pressed Stop.
                limit = new DispatcherQueueTimerHolder(owner.DispatcherQueue, TimeSpan.FromSeconds(10), () => RecognizeAsync());
            }
        }

        internal void Stop() => RecognizeAsync();

        /// <summary>
        /// Only a null id redraws the model row; changes carrying an id are ignored here.
        /// </summary>
        void ModelChanged(string? id)
        {
            if (id == null) ShowModel();
        }

        /// <summary>
        /// Subscribing on load and unsubscribing on unload keeps the speech service from holding
        /// this page after it leaves the tree.
        /// </summary>
        internal void Subscribe(object sender, RoutedEventArgs e) => owner.Speech.Changed += ModelChanged;

        internal void Unsubscribe(object sender, RoutedEventArgs e) => owner.Speech.Changed -= ModelChanged;
    }

    /// <summary>The language chooser's list, filtered by its search box.</summary>
    private sealed class LanguagePicker
    {
        public IReadOnlyList<string> mine = null!;
        public TextBox search = null!;
        public ListView list = null!;
        public List<(string, string)> choices = null!;
        public string? picked;
        public ContentDialog dialog = null!;

        /// <summary>
        /// Tells whether a language is not already in the chooser's own list.
        /// </summary>
        internal bool NotMine(string code) => !mine.Contains(code);

        internal void Refill()
        {
            var wanted = search.Text.Trim();
            list.Items.Clear();
            // An empty or all-space search shows every choice; otherwise labels are matched
            // ignoring case in the current culture.
            foreach (var (value, label) in choices.Where(c => wanted.Length == 0 || c.Item2.Contains(wanted, StringComparison.CurrentCultureIgnoreCase)))
                list.Items.Add(new TextBlock { Text = label, Tag = value });
        }

        internal void SearchChanged(object sender, TextChangedEventArgs e) => Refill();

        internal void ItemClicked(object sender, ItemClickEventArgs e)
        {
            // Only items tagged with a language code count; the tag, not the label, becomes the
            // pick.
            if (e.ClickedItem is not TextBlock { Tag: string c }) return;
            picked = c;
            dialog.Hide();
        }
    }
}
