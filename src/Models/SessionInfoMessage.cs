/*
 * Message carrying session info as an optional YAML string.
 */
namespace PaceMateApp.Models;

public class SessionInfoMessage
{
    public string? YamlInfo { get; set; }
}
