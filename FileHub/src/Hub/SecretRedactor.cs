using System.Collections.Concurrent;
using System.Text;

namespace FileHub.Hub;

/// <summary>
/// Masks registered secret values in log text.
/// </summary>
/// <remarks>
/// Overlapping secrets are merged: every registered value is located first and
/// the covered range collapses into a single mask, so a secret that is a
/// substring of another never leaks an unmasked tail. Values shorter than
/// <see cref="MinimumSecretLength"/> are not registered: masking a secret form
/// that short would also shred ordinary words elsewhere in the log.
/// </remarks>
public sealed class SecretRedactor
{
    /// <summary>Floor below which a registered form is ignored.</summary>
    public const int MinimumSecretLength = 8;

    private const string Mask = "***";

    private readonly ConcurrentDictionary<string, byte> _secrets = new(StringComparer.Ordinal);

    public void Register(string secret)
    {
        if (!string.IsNullOrWhiteSpace(secret) && secret.Length >= MinimumSecretLength)
        {
            // The dictionary is used as a concurrent set, so registering the same value twice is
            // harmless.
            _secrets.TryAdd(secret, 0);
        }
    }

    /// <summary>
    /// Every occurrence of every secret is marked first and masks are emitted afterwards, so
    /// overlaps and nested secrets collapse into one mask.
    /// </summary>
    public string Redact(string text)
    {
        bool[]? covered = null;
        foreach (string secret in _secrets.Keys)
        {
            int index = text.IndexOf(secret, StringComparison.Ordinal);
            while (index >= 0)
            {
                // The coverage array is allocated only on the first match; text with no secrets is
                // returned as the same instance.
                covered ??= new bool[text.Length];
                Array.Fill(covered, true, index, secret.Length);
                // The search restarts one character after the match start, not after its end, so
                // overlapping occurrences such as "aa" inside "aaa" are all covered.
                index = text.IndexOf(secret, index + 1, StringComparison.Ordinal);
            }
        }

        if (covered is null)
        {
            return text;
        }

        StringBuilder builder = new(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (!covered[i])
            {
                builder.Append(text[i]);
            }
            else if (i == 0 || !covered[i - 1])
            {
                builder.Append(Mask);
            }
        }

        return builder.ToString();
    }
}
