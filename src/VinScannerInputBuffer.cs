using System.Text;

namespace MelreVo;

/// <summary>
/// Tells a scanned VIN from typing inside the VIN box: characters that arrive no more than
/// interKeyWindowMs apart are collected, and the 17th such VIN character completes a scan. A
/// slower keystroke starts a new run, and a character that cannot appear in a VIN clears it.
/// </summary>
public sealed class VinScannerInputBuffer
{
    private readonly long interKeyWindowMs;
    private readonly StringBuilder buffer = new(17);
    private long lastTimestampMs;

    public VinScannerInputBuffer(int interKeyWindowMs)
    {
        this.interKeyWindowMs = interKeyWindowMs;
    }

    /// <summary>
    /// Returns the VIN (upper case) when this text completes 17 fast VIN characters; null while
    /// collecting or after a break. The timestamp is in milliseconds, e.g. Environment.TickCount64.
    /// </summary>
    public string? PushText(string text, long timestampMs)
    {
        if (buffer.Length > 0 && timestampMs - lastTimestampMs > interKeyWindowMs)
        {
            buffer.Clear();
        }

        lastTimestampMs = timestampMs;
        foreach (var character in text ?? "")
        {
            var value = char.ToUpperInvariant(character);
            if (!GlobalVinScannerInput.IsVinCharacter(value))
            {
                Reset();
                return null;
            }

            buffer.Append(value);
            if (buffer.Length == 17)
            {
                var vin = buffer.ToString();
                Reset();
                return vin;
            }
        }

        return null;
    }

    public void Reset()
    {
        buffer.Clear();
        lastTimestampMs = 0;
    }
}
