/*
 * Message naming a changed setting and the AppSettings instance; both may be null.
 */
namespace PaceMateApp.Models;

public class SettingsChangedMessage
{
    public string? PropertyName { get; set; }
    public AppSettings? Settings { get; set; }
}
