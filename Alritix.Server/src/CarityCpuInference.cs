/*
 * Turns a prompt into a short reply from a local model file, running on the CPU. A static
 * semaphore lets only one request run at a time. The loaded weights stay cached in static fields
 * until a call names a different file, when they are swapped. Each call builds a fresh context and
 * chat session, streams at most 128 tokens, then strips any reasoning block and any echoed user
 * turn, returning null when nothing usable is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LLama;
using LLama.Abstractions;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;
using LLama.Transformers;

namespace Alritix;

/// <summary>
/// In-process CPU-only token streaming via LLamaSharp (llama.cpp natives).
/// One weights load per model path; inference is serialized so the model
/// never runs on several threads at once.
/// </summary>
internal static class CarityCpuInference
{
    /// <summary>
    /// Weights and loadedPath are read and replaced only while this gate is held.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static LLamaWeights? weights;
    private static string? loadedPath;

    static CarityCpuInference()
    {
        // Runs once, before first use; only errors and warnings from the native library reach
        // stderr, with a prefix.
        NativeLibraryConfig.All.WithLogCallback((level, message) =>
        {
            if (level is LLamaLogLevel.Error or LLamaLogLevel.Warning)
                Console.Error.Write($"[carity-model] {message}");
        });
    }

    /// <summary>
    /// Runs the prepared chat-shaped prompt and returns the visible assistant text.
    /// </summary>
    /// <returns>null when the model cannot be started or produced only hidden reasoning.</returns>
    public static async Task<string?> InferAsync(string modelPath, string prompt)
    {
        if (!File.Exists(modelPath))
            return null;

        // Never queue unboundedly behind other requests.
        if (!await Gate.WaitAsync(TimeSpan.FromSeconds(2)))
            return null;
        // The try starts only after the wait succeeds, so Release runs only for a request that
        // actually acquired the gate.
        try
        {
            return await Task.Run(async () =>
            {
                // Threads is half the cores, kept between 1 and 4: 16 cores give 4, and 2 cores
                // give 1.
                var parameters = new ModelParams(modelPath)
                {
                    ContextSize = 2048,
                    GpuLayerCount = 0,
                    Threads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4)
                };

                // Paths are compared ignoring case; a different path disposes the old weights
                // before the new file loads.
                if (weights is null || !string.Equals(loadedPath, modelPath, StringComparison.OrdinalIgnoreCase))
                {
                    weights?.Dispose();
                    weights = null;
                    loadedPath = null;
                    try
                    {
                        weights = LLamaWeights.LoadFromFile(parameters);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    loadedPath = modelPath;
                }

                // A new context per call means no chat history carries over between requests.
                using var context = weights.CreateContext(parameters);
                var session = new ChatSession(new InteractiveExecutor(context));
                session.WithHistoryTransform(new PromptTemplateTransformer(weights, withAssistant: true));
                var inference = new InferenceParams
                {
                    MaxTokens = 128,
                    AntiPrompts = new List<string> { "User:", "Player:" },
                    SamplingPipeline = new DefaultSamplingPipeline()
                };

                var answer = new StringBuilder();
                await foreach (var chunk in session.ChatAsync(
                    new ChatHistory.Message(AuthorRole.User, prompt),
                    inference))
                {
                    answer.Append(chunk);
                    // Checked after appending, so the text can run slightly past 600 characters.
                    if (answer.Length >= 600)
                        break;
                }

                string text = answer.ToString().Trim();
                // Keeps only what follows the last closing tag; an opening tag that is never
                // closed means only reasoning came back, so the result is null.
                int end = text.LastIndexOf("</think>", StringComparison.OrdinalIgnoreCase);
                if (end >= 0)
                    text = text[(end + "</think>".Length)..].Trim();
                else if (text.StartsWith("<think>", StringComparison.OrdinalIgnoreCase))
                    return null;

                // Drops everything from an echoed user turn onward.
                int cut = text.IndexOf("\nUser:", StringComparison.OrdinalIgnoreCase);
                if (cut >= 0)
                    text = text[..cut].Trim();

                return text.Length == 0 ? null : text;
            });
        }
        finally
        {
            Gate.Release();
        }
    }
}
