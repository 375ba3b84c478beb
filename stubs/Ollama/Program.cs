/*
 * STAND-IN for Ollama, for local runs and tests of the Carity plugin only; no language model runs
 * here. It serves the one call HollowCompanionPlugin.AskOllamaAsync makes, POST /api/chat with
 * {model, stream, messages:[{role, content}]}, and answers {model, created_at, message:{role,
 * content}, done} with a short reply built from the last user message and the model name.
 * Listens on 127.0.0.1 only, port from --port (default 11434, Ollama's own).
 */
using System.Net;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
int port = int.TryParse(builder.Configuration["port"], out int p) ? p : 11434;
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapPost("/api/chat", (ChatRequest request) =>
{
    string content = request.Messages?.LastOrDefault(m => m.Role == "user")?.Content;
    if (string.IsNullOrWhiteSpace(request.Model) || content == null)
        return Results.Json(new { error = "model and a user message are required" }, statusCode: 400);
    // Carity's prompt ends with "Player message: <question>"; reply to that part when present.
    int marker = content.LastIndexOf("Player message:", StringComparison.Ordinal);
    string question = (marker >= 0 ? content[(marker + "Player message:".Length)..] : content).Trim();
    if (question.Length > 120) question = question[..120] + "...";
    string face = question.EndsWith('?') ? "curious" : question.EndsWith('!') ? "surprised" : "friendly";
    string reply = question.Length == 0
        ? $"[face:{face}] ({request.Model} stand-in) I heard nothing to answer."
        : $"[face:{face}] ({request.Model} stand-in) You said \"{question}\" - {question.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length} words, noted.";
    return Results.Json(new
    {
        model = request.Model,
        created_at = DateTimeOffset.UtcNow.ToString("O"),
        message = new { role = "assistant", content = reply },
        done = true
    });
});

app.Run();

record ChatMessage(string Role, string Content);
record ChatRequest(string Model, bool Stream, List<ChatMessage> Messages);
