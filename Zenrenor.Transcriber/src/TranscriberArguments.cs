/*
 * Parses the transcriber's command line as strict switch-then-value pairs into three required
 * paths, reporting the first problem as one readable line instead of throwing. Each loop pass
 * consumes a switch and the token after it. A missing or blank value, a repeated switch, an
 * unknown switch or an absent required switch each stop parsing at once.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zenrenor.Transcriber;

/// <summary>
/// The three paths the transcriber is handed. Each is given as a switch followed by its value.
/// </summary>
internal sealed record TranscriberArguments
{
    /// <summary>
    /// Appended to most errors so the reader sees the expected form; the repeated-switch errors
    /// leave it off.
    /// </summary>
    private const string Usage = "Usage: Zenrenor.Transcriber --audio <wav file> --model <model file> --out <result file>";

    public required string AudioPath { get; init; }
    public required string ModelPath { get; init; }
    public required string ResultPath { get; init; }

    /// <summary>
    /// Reads the command line. On a bad command line it returns false and sets
    /// <paramref name="error"/> to a single plain-language line.
    /// </summary>
    public static bool TryParse(
        IReadOnlyList<string> args,
        [NotNullWhen(true)] out TranscriberArguments? arguments,
        [NotNullWhen(false)] out string? error)
    {
        ArgumentNullException.ThrowIfNull(args);

        // Both outs must be set on every path: arguments stays null on failure and error stays
        // null on success.
        arguments = null;
        error = null;

        string? audioPath = null;
        string? modelPath = null;
        string? resultPath = null;

        for (var index = 0; index < args.Count; index++)
        {
            var switchName = args[index];
            // A trailing switch with nothing after it fails here, e.g. "--audio a.wav --out" gives
            // "--out was given without a value."
            if (index + 1 >= args.Count)
            {
                error = $"{switchName} was given without a value. {Usage}";
                return false;
            }

            // Pre-increment skips past the value so the next pass starts on the next switch;
            // "--audio --model" therefore takes "--model" as the audio path.
            var value = args[++index];
            if (string.IsNullOrWhiteSpace(value))
            {
                error = $"{switchName} was given an empty value. {Usage}";
                return false;
            }

            // Matching is exact and case-sensitive, so "--Audio" falls to the unknown-option
            // error.
            switch (switchName)
            {
                case "--audio":
                    if (audioPath is not null)
                    {
                        error = $"--audio was given more than once.";
                        return false;
                    }
                    audioPath = value;
                    break;

                case "--model":
                    if (modelPath is not null)
                    {
                        error = $"--model was given more than once.";
                        return false;
                    }
                    modelPath = value;
                    break;

                case "--out":
                    if (resultPath is not null)
                    {
                        error = $"--out was given more than once.";
                        return false;
                    }
                    resultPath = value;
                    break;

                default:
                    error = $"{switchName} is not an option this transcriber understands. {Usage}";
                    return false;
            }
        }

        // An empty command line reaches here directly; checks run in this order, so only the
        // --audio error is reported.
        if (audioPath is null)
        {
            error = $"--audio is required and was not given. {Usage}";
            return false;
        }

        if (modelPath is null)
        {
            error = $"--model is required and was not given. {Usage}";
            return false;
        }

        if (resultPath is null)
        {
            error = $"--out is required and was not given. {Usage}";
            return false;
        }

        arguments = new TranscriberArguments
        {
            AudioPath = audioPath,
            ModelPath = modelPath,
            ResultPath = resultPath
        };
        return true;
    }
}
