/*
 * Shows the current session's stored messages as a list. Each row stacks three labels: the header,
 * the translated text and the canonical text. The constructor first sets the row template. It then
 * copies the messages from the session store into a private list, which becomes the list's item
 * source.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using HipaaTranslator.App.Services;

namespace HipaaTranslator.App;

public partial class ConversationPage : ContentPage
{
    private readonly List<TranscriptRow> _rows = new();
    private string? _fingerprint;

    // -------------------------------------------------------
    // CTOR / REFRESH
    // -------------------------------------------------------

    public ConversationPage()
    {
        InitializeComponent();
        // The template is set before RefreshRows, so every row built from the item source uses
        // CreateRowView.
        StoredTranscriptList.ItemTemplate = new DataTemplate(CreateRowView);
        RefreshRows();
    }

    private static View CreateRowView()
    {
        var header = new Label();
        // Each label binds to the row's own TranscriptRow item, which is its binding context.
        header.SetBinding(Label.TextProperty, static (TranscriptRow r) => r.Header);

        var translated = new Label();
        translated.SetBinding(Label.TextProperty, static (TranscriptRow r) => r.Translated);

        var canonical = new Label();
        canonical.SetBinding(Label.TextProperty, static (TranscriptRow r) => r.Canonical);

        return new VerticalStackLayout { header, translated, canonical };
    }

    private void RefreshRows()
    {
        SessionStore.GetOrCreateMessages(SessionStore.CurrentSessionId);
        // Clearing first lets a repeated refresh rebuild the rows without duplicating them.
        _rows.Clear();
        foreach (var m in SessionStore.GetOrCreateMessages(SessionStore.CurrentSessionId))
            _rows.Add(new TranscriptRow
            {
                Id = m.Id,
                Header = m.Header,
                Canonical = m.Canonical,
                Translated = m.Translated
            });
        StoredTranscriptList.ItemsSource = _rows;
    }
}
