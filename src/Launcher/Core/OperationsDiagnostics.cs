/*
 * Writes a deduplicated diagnostic log of operations reporting state and session samples to one
 * file. State and Sample reduce their inputs to fixed vocabularies, skip repeats, and hand a line
 * to Write, which stamps it with UTC time and the instance id. The file rotates to a .previous
 * copy once a record would push it past 128 KiB. IO and access errors during writing are
 * swallowed.
 */
using System.Globalization;
using System.Text;
using Talrerel.Operations;

namespace Talrerel.Launcher.Core;

internal sealed class OperationsDiagnostics
{
    private string logPath;
    private string instanceId;
    internal const int MaximumBytes = 131072;
    private string lastState;
    private string lastSample;
    /// <summary>
    /// Time before which an identical state line is suppressed.
    /// </summary>
    private DateTime nextState;

    public OperationsDiagnostics(string path, string instance)
    {
        logPath = path;
        instanceId = instance;
        lastState = "";
        lastSample = "";
    }

    /// <summary>
    /// Host or client with a canonical hyphenated GUID session counts as a session report. Idle,
    /// other roles, or a malformed id count as an instance report.
    /// </summary>
    internal static string AcknowledgedState(OpsSample sample)
    {
        return sample.Role is "host" or "client"
            && Guid.TryParseExact(sample.SessionId, "D", out _)
            ? "reporting_session"
            : "reporting_instance";
    }

    internal void State(string state, string phase, Exception failure = null)
    {
        // Values outside the known set become "unknown", so arbitrary text never reaches the log.
        state = state is "connecting" or "bridge_connected" or "bridge_disconnected"
            or "unavailable" or "waiting_for_sample" or "reporting_instance"
            or "reporting_session" ? state : "unknown";
        phase = phase is "bridge" or "capabilities" or "register" or "credential"
            or "heartbeat" or "result" ? phase : "unknown";
        // Only the exception kind or HTTP status code is logged, never the exception message. For
        // example, a 503 OperationsApiException becomes http_503.
        var error = failure is OperationsApiException api
            ? "http_" + (int)api.StatusCode
            : failure is OperationCanceledException
                ? "timeout_or_cancelled"
                : failure is System.IO.IOException
                    ? "io_error"
                    : failure == null ? "none" : "local_error";
        var detail = "state=" + state + " phase=" + phase + " error=" + error;
        // An unchanged line is suppressed for 60 seconds after its last write. A changed line is
        // written at once and restarts the window.
        if (detail == lastState && DateTime.UtcNow < nextState)
        {
            return;
        }
        lastState = detail;
        nextState = DateTime.UtcNow.AddSeconds(60);
        Write(detail);
    }

    internal void Sample(OpsSample sample)
    {
        var session = Guid.TryParseExact(sample.SessionId, "D", out var parsed)
            ? parsed.ToString("D") : "none";
        var role = sample.Role is "host" or "client" or "idle"
            ? sample.Role : "unknown";
        var transport = sample.Transport is "Spacewar" or "SteamP2P" or "TcpLan"
            ? sample.Transport : "none";
        var detail = "role=" + role + " session=" + session
            + " transport=" + transport;
        // Samples have no time window, so consecutive identical samples are written only once.
        if (detail == lastSample)
        {
            return;
        }
        lastSample = detail;
        Write(detail);
    }

    private void Write(string detail)
    {
        try
        {
            // The id is reparsed so that only a canonical GUID or "unknown" is written.
            var instance = Guid.TryParseExact(instanceId, "D", out var parsed)
                ? parsed.ToString("D") : "unknown";
            var record = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                + " instance=" + instance + " " + detail + Environment.NewLine;
            if (File.Exists(logPath)
                && new FileInfo(logPath).Length + Encoding.UTF8.GetByteCount(record) > MaximumBytes)
            {
                // Overwrites any older .previous file, so only one prior generation is kept.
                File.Move(logPath, logPath + ".previous", true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            // Encodes without a byte-order mark.
            File.AppendAllText(logPath, record, new UTF8Encoding(false));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
