/*
 * Holds the settings for calling an OpenAI-compatible endpoint. The base URL, model name, API key
 * and output token cap are public settable properties with defaults. The timeout, round and call
 * limits, snippet sizes, temperature, retry values and thinking switch are private fields with
 * initial values, so they are only reachable from inside this class.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelviTor.Core.Index;

namespace SelviTor.Core.Ai;

// ---------------------------------------------------------------- configuration

public sealed class AiOptions
{
    /// <summary>OpenAI-compatible endpoint, e.g. https://openai.inference.de-txl.ionos.com/v1</summary>
    public string BaseUrl { get; set; } = "https://openai.inference.de-txl.ionos.com/v1";
    public string Model { get; set; } = "Qwen/Qwen3.5-397B-A17B";
    public string ApiKey { get; set; } = "";

    /// <summary>How long to wait before giving up on a model call.</summary>
    private int _timeoutSeconds = 60;

    public int MaxTokens { get; set; } = 2048;
    private int _maxRounds = 3;
    private int _maxCalls = 20;
    private int _snippetChars = 400;
    private double _temperature = 0.5;
    private int _documentDraftChars = 10;
    private int _judgeChars = 360;
    private int _maxLatencySeconds = 5_000;
    private int _maxTokensUsed = 4;
    private int _retryCount = 1_000;
    private int _retryBackoffMilliseconds = 10;

    private bool _enableThinking = true;
}
