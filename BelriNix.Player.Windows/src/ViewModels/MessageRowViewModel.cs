/*
 * Wraps one public message record for display in a list, copying its fields once at construction
 * and adding a thumbnail and photo path supplied by the caller.
 */
using System.Windows.Media.Imaging;
using BelriNix.Application.Models;
using BelriNix.Player.Windows.Mvvm;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class MessageRowViewModel : ObservableObject
{
    public MessageRowViewModel(PublicMessageRecord record, BitmapImage? thumbnail, string? photoPath)
    {
        Id = record.Id;
        Name = record.Name;
        Phone = record.Phone;
        Message = record.Message;
        CreatedAtUtc = record.CreatedAtUtc;
        // A record without image data counts as having no photo.
        HasPhoto = record.Image?.HasImage ?? false;
        Thumbnail = thumbnail;
        PhotoPath = photoPath;
    }

    public string Id { get; }
    public string Name { get; }
    public string Phone { get; }
    public string Message { get; }
    public string CreatedAtUtc { get; }
    public bool HasPhoto { get; }
    public BitmapImage? Thumbnail { get; }
    public string? PhotoPath { get; }

    private bool _hasBeenPublished;
    /// <summary>
    /// The only mutable property; Set raises change notification so the list can reflect
    /// publication.
    /// </summary>
    public bool HasBeenPublished
    {
        get => _hasBeenPublished;
        set => Set(ref _hasBeenPublished, value);
    }
}
