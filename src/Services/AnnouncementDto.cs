/*
 * Plain data holder for one announcement: an id, title and message text, its creation time in UTC
 * and a flag marking it as new.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using NorroRex.Models;

namespace NorroRex.Services;

public class AnnouncementDto
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public bool IsNew { get; set; }
}
