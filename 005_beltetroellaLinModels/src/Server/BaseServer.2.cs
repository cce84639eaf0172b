/*
 * Observable base for server entries: a favorite flag and highlighted text segments, both raising
 * change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using beltetro.ellaLin.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models.Server;

public class BaseServer : ObservableObject
{
    private bool _isFavorite;

    public bool IsFavorite
    {
        get => _isFavorite;
        set => SetProperty(ref _isFavorite, value);
    }

    /// <summary>
    /// Kept out of JSON; it starts as an empty list, not null.
    /// </summary>
    [JsonIgnore]
    public List<TextSegment> HighlightText
    {
        get => _highlightText;
        set => SetProperty(ref _highlightText, value);
    }

    private List<TextSegment> _highlightText = new();
}
