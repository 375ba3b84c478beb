/*
 * Defines the shapes for status presentation. StatusCustomization holds per-call overrides, and a
 * theme's message lines are arrays of styled text segments whose JSON names are set explicitly in
 * snake case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alritix;

public sealed record StatusCustomization(string? Description = null, string[]? Hover = null, int Queued = 0);

public sealed class StatusText {
  [JsonPropertyName("text")]
  public string Text { get; set; } = "";
  [JsonPropertyName("color")]
  public string Color { get; set; } = "white";
  [JsonPropertyName("gradient_to")]
  public string? GradientTo { get; set; }
  [JsonPropertyName("bold")]
  public bool Bold { get; set; }
  [JsonPropertyName("italic")]
  public bool Italic { get; set; }
}

public sealed class StatusTheme {
  [JsonPropertyName("icon")]
  public string? Icon { get; set; }
  [JsonPropertyName("maintenance")]
  public bool Maintenance { get; set; }
  [JsonPropertyName("messages")]
  public StatusText[][] Messages { get; set; } = [];
  [JsonPropertyName("hover")]
  public string[] Hover { get; set; } = [];
  [JsonPropertyName("rotation_seconds")]
  public int RotationSeconds { get; set; } = 30;
  /// <summary>
  /// When the JSON leaves a property out, its initializer stays, such as a 30-second rotation or
  /// this single gold two-line segment.
  /// </summary>
  [JsonPropertyName("maintenance_message")]
  public StatusText[] MaintenanceMessage {
    get; set;
  } = [
      new() {
        Text = "Maintenance in progress\nPlease check back soon.",
        Color = "gold"
      }
    ];
}
