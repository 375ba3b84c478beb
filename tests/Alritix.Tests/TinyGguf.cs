/*
 * Builds the tokenizer vocabulary and a seeded set of F32 tensors in memory, then streams a GGUF
 * file in one pass. The pass writes the magic and version, the tensor and metadata counts, the
 * metadata entries, a tensor-info table with running data offsets, and finally the padded tensor
 * data. The info table and the data loop walk the same tensor list in the same order, so each
 * tensor's bytes land at the offset recorded for it.
 */
using System.Text;

/// <summary>
/// Writes a tiny llama-architecture model in the GGUF v3 format: one block, 64-wide, a vocabulary
/// of the SentencePiece specials, the 256 byte tokens and a few words, F32 random weights. The
/// residual stream stays near the (positive) token embeddings and only the word rows of the output
/// matrix are positive, so whatever the sampler picks is a word.
/// </summary>
static class TinyGguf
{
    /// <summary>
    /// Context only reaches the file as metadata. The rope dimension count written below is
    /// Embedding / Heads = 64 / 4 = 16.
    /// </summary>
    const int Embedding = 64, Heads = 4, FeedForward = 128, Context = 2048;
    static readonly string[] Words = ["▁orb", "▁glow", "▁hum", "."];

    public static void Write(string path)
    {
        // Tokens and types are parallel lists whose indices are the token ids, so the unknown, bos
        // and eos ids written below (0, 1, 2) point at these first three entries.
        var tokens = new List<string> { "<unk>", "<s>", "</s>" };
        var types = new List<int> { 2, 3, 3 };
        // Byte tokens take ids 3 to 258 and the words take ids 259 to 262, so vocabulary ends up
        // as 3 + 256 + 4 = 263.
        for (int b = 0; b < 256; b++) { tokens.Add($"<0x{b:X2}>"); types.Add(6); }
        foreach (string word in Words) { tokens.Add(word); types.Add(1); }
        int vocabulary = tokens.Count;

        // Every tensor draws from this one seeded generator, so the order of the tensor list
        // decides which random values each tensor gets.
        var random = new Random(7);
        float[] Values(int count, Func<int, float> value) => Enumerable.Range(0, count).Select(value).ToArray();
        float[] Noise(int count, float scale) => Values(count, _ => (float)(random.NextDouble() * 2 - 1) * scale);
        // For output.weight, index i / Embedding is the token row, because each token owns 64
        // consecutive values. Rows at or above vocabulary - Words.Length (263 - 4 = 259) are the
        // word rows and get values in [0.5, 1). For example, i = 259 * 64 = 16576 is the first
        // word value. Every other row is a flat -0.5 that draws nothing from random.
        var tensors = new List<(string Name, long[] Shape, float[] Data)>
        {
            ("token_embd.weight", [Embedding, vocabulary], Values(Embedding * vocabulary, _ => 1 + (float)random.NextDouble() * 0.1f)),
            ("output_norm.weight", [Embedding], Values(Embedding, _ => 1)),
            ("output.weight", [Embedding, vocabulary], Values(Embedding * vocabulary, i =>
                i / Embedding >= vocabulary - Words.Length ? 0.5f + (float)random.NextDouble() * 0.5f : -0.5f)),
            ("blk.0.attn_norm.weight", [Embedding], Values(Embedding, _ => 1)),
            ("blk.0.attn_q.weight", [Embedding, Embedding], Noise(Embedding * Embedding, 0.02f)),
            ("blk.0.attn_k.weight", [Embedding, Embedding], Noise(Embedding * Embedding, 0.02f)),
            ("blk.0.attn_v.weight", [Embedding, Embedding], Noise(Embedding * Embedding, 0.02f)),
            ("blk.0.attn_output.weight", [Embedding, Embedding], Noise(Embedding * Embedding, 0.02f)),
            ("blk.0.ffn_norm.weight", [Embedding], Values(Embedding, _ => 1)),
            ("blk.0.ffn_gate.weight", [Embedding, FeedForward], Noise(Embedding * FeedForward, 0.02f)),
            ("blk.0.ffn_up.weight", [Embedding, FeedForward], Noise(Embedding * FeedForward, 0.02f)),
            ("blk.0.ffn_down.weight", [FeedForward, Embedding], Noise(FeedForward * Embedding, 0.02f)),
        };

        using var file = new BinaryWriter(File.Create(path));
        // Every string (keys, string values, tensor names) is written as a 64-bit byte count
        // followed by its UTF-8 bytes.
        void Text(string value) { byte[] bytes = Encoding.UTF8.GetBytes(value); file.Write((ulong)bytes.Length); file.Write(bytes); }
        // Entries are closures, so their count is known and written before any of them runs. Each
        // entry writes its key and then a uint code that matches its value. Code 4 is followed by
        // a uint, 6 by a float, 8 by a string, and 9 by an element code, a 64-bit element count
        // and the elements. The token types go out as 32-bit ints because the types list holds
        // ints.
        var metadata = new List<Action>
        {
            () => { Text("general.architecture"); file.Write(8u); Text("llama"); },
            () => { Text("llama.context_length"); file.Write(4u); file.Write((uint)Context); },
            () => { Text("llama.embedding_length"); file.Write(4u); file.Write((uint)Embedding); },
            () => { Text("llama.block_count"); file.Write(4u); file.Write(1u); },
            () => { Text("llama.feed_forward_length"); file.Write(4u); file.Write((uint)FeedForward); },
            () => { Text("llama.attention.head_count"); file.Write(4u); file.Write((uint)Heads); },
            () => { Text("llama.attention.head_count_kv"); file.Write(4u); file.Write((uint)Heads); },
            () => { Text("llama.attention.layer_norm_rms_epsilon"); file.Write(6u); file.Write(1e-5f); },
            () => { Text("llama.rope.dimension_count"); file.Write(4u); file.Write((uint)(Embedding / Heads)); },
            () => { Text("tokenizer.ggml.model"); file.Write(8u); Text("llama"); },
            () => { Text("tokenizer.ggml.tokens"); file.Write(9u); file.Write(8u); file.Write((ulong)vocabulary); tokens.ForEach(Text); },
            () => { Text("tokenizer.ggml.scores"); file.Write(9u); file.Write(6u); file.Write((ulong)vocabulary); tokens.ForEach(_ => file.Write(0f)); },
            () => { Text("tokenizer.ggml.token_type"); file.Write(9u); file.Write(5u); file.Write((ulong)vocabulary); types.ForEach(file.Write); },
            () => { Text("tokenizer.ggml.unknown_token_id"); file.Write(4u); file.Write(0u); },
            () => { Text("tokenizer.ggml.bos_token_id"); file.Write(4u); file.Write(1u); },
            () => { Text("tokenizer.ggml.eos_token_id"); file.Write(4u); file.Write(2u); },
            () => { Text("tokenizer.chat_template"); file.Write(8u); Text("chatml"); },
        };
        // BinaryWriter writes little-endian, and the header must precede the metadata, which must
        // precede the tensor-info table.
        file.Write("GGUF"u8);
        file.Write(3u);
        file.Write((ulong)tensors.Count);
        file.Write((ulong)metadata.Count);
        metadata.ForEach(entry => entry());
        // Offsets count from the start of the data section, and each tensor's size is rounded up
        // to a multiple of 32. For example, token_embd has 263 * 64 * 4 = 67328 bytes, which is
        // already a multiple of 32, so the next offset is 67328.
        ulong offset = 0;
        foreach (var (name, shape, data) in tensors)
        {
            Text(name);
            // The dimension count is followed by each dimension as a 64-bit value, in the order
            // the shape lists them.
            file.Write((uint)shape.Length);
            foreach (long dimension in shape) file.Write((ulong)dimension);
            file.Write(0u); // F32
            file.Write(offset);
            offset += (ulong)(data.Length * 4 + 31) / 32 * 32;
        }
        // The padding before the first tensor aligns the data section to 32 bytes in the file.
        // Because every later offset is also a multiple of 32, padding to file position 32 puts
        // each tensor exactly at its recorded offset.
        foreach (var (_, _, data) in tensors)
        {
            while (file.BaseStream.Position % 32 != 0) file.Write((byte)0);
            foreach (float value in data) file.Write(value);
        }
    }
}
