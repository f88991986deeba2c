/*
 * Turns chunks of serial text into whole CRLF-terminated lines and parses each one. An "IN" line
 * carries two readings, and when exactly one of them is outside the lost range it goes to the
 * number callback. Any other line is tried as metadata, either in the marker form or in the XML
 * form starting with "<f", and is passed to the metadata callback. Any matching IN line or
 * successfully parsed metadata cancels the serial auto-close timeout. An incomplete trailing line
 * stays buffered until the next chunk arrives.
 */
using Zennorio.Log;
using Zennorio.SerialPort.Zennorio3D;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SerialCommunication;

namespace rootdetector2
{
  internal class ZennorioReader
  {
    /// <summary>
    /// Captures the two 4- or 5-digit readings; for example, "IN 07 0015 12345" yields 15 and
    /// 12345.
    /// </summary>
    private static readonly Regex IN_Regex = new Regex(@"IN \d\d (\d{4,5}) (\d{4,5})", RegexOptions.Compiled);
    private readonly NumberReceivedCallback numberReceivedCallback;
    private readonly System.Action<F3DMetadata> metadataCallback;
    private readonly StringBuilder dataBuffer = new StringBuilder();

    public ZennorioReader(NumberReceivedCallback _numberReceivedCallback, System.Action<F3DMetadata> metadata_cb)
    {
      numberReceivedCallback = _numberReceivedCallback ?? throw new System.ArgumentNullException(nameof(_numberReceivedCallback));
      metadataCallback = metadata_cb ?? throw new System.ArgumentNullException(nameof(metadata_cb));
    }

    /// <summary>
    /// Values 0 through 30 inclusive count as lost; the regex only ever produces non-negative
    /// numbers.
    /// </summary>
    internal static bool is_lost(int num)
    {
      return 0 <= num && num <= 30;
    }

    #region incoming data

    private void parseLine(string line)
    {
      var m = IN_Regex.Match(line);

      if (m.Success == true)
      {
        SerialPortAutoClose.CancelTimeout(); // data received, so cancel timeout

        var first_in = int.Parse(m.Groups[1].Value);
        var second_in = int.Parse(m.Groups[2].Value);

        // Example: 15 and 12345 reports 12345 through the second branch; when both readings are
        // valid or both are lost, nothing is reported, though the timeout is still cancelled.
        if (is_lost(first_in) == false && is_lost(second_in) == true)
        {
          numberReceivedCallback(first_in);
        }
        else if (is_lost(second_in) == false && is_lost(first_in) == true)
        {
          numberReceivedCallback(second_in);
        }

        // Returning here keeps IN lines from being tried as metadata.
        return;
      }

      // metadata line
      if (TryParseMetadata(line, out var metadata))
      {
        SerialPortAutoClose.CancelTimeout(); // data received, so cancel timeout
        metadataCallback(metadata);
      }
    }

    public void dataReceived(string data)
    {
      dataBuffer.Append(data);

      // Example: "IN 01 1234 0005\r\nIN 0" gives one whole line and the leftover "IN 0"; a chunk
      // ending in "\r\n" leaves an empty leftover.
      var bufferParts = dataBuffer.ToString().Split(new string[] { "\r\n" }, System.StringSplitOptions.None);

      var leftover = bufferParts.Last();
      var wholeLines = bufferParts.Take(bufferParts.Length - 1);

      // The buffer keeps only the unfinished tail, so "\r" and "\n" split across chunks still join
      // into one separator.
      dataBuffer.Clear();
      dataBuffer.Append(leftover);

      foreach (var line in wholeLines)
        parseLine(line);
    }
    #endregion

    #region metadata parsing
    static bool TryParseMetadata(string line, out F3DMetadata metadata)
    {
      metadata = default;

      // The marker form is checked first; a marked line that fails to parse is logged and not
      // retried as XML.
      if (F3DMetadata.HasLineStartMarker(line))
      {
        if (F3DMetadata.TryParse(line, out metadata, out var error) == true)
          return true;
        else
          FLog.Warn($"Failed to parse metadata line: {error}");
        return false;
      }

      // The "<f" prefix is matched case-insensitively.
      if (line.StartsWith("<f", System.StringComparison.OrdinalIgnoreCase))
      {
        if (F3DMetadata.TryParseXml(line, out metadata, out var error) == true)
          return true;
        else
          FLog.Warn($"Failed to parse metadata line (xml): {error}");
        return false;
      }

      return false;
    }
    #endregion
  }
}
