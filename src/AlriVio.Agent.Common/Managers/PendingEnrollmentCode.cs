namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Reads and removes a one-shot enrollment code that the installer stages on
/// disk. A first start can then enroll by itself, without a separate
/// interactive step. The code is never stored as a registry value.
/// </summary>
public static class PendingEnrollmentCode
{
    /// <summary>
    /// Returns the trimmed staged code. Returns null when the file is missing,
    /// blank or cannot be read.
    /// </summary>
    public static string? Read(string path)
    {
        // Any read failure (missing permission, sharing violation, bad path) is treated as no
        // code, so a broken file never blocks startup.
        try
        {
            if (!File.Exists(path)) return null;
            // Trimming drops a trailing newline from the staged file; a file holding only
            // whitespace yields null below.
            string code = File.ReadAllText(path).Trim();
            return string.IsNullOrWhiteSpace(code) ? null : code;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Best-effort removal of the staged code. A failure is logged and never
    /// thrown.
    /// </summary>
    public static void Delete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            try { Logger.Instance.Error("[Enroll] pending-code delete failed: " + ex.Message); }
            catch { }
        }
    }

    /// <summary>
    /// Every outcome except a transient failure consumes the code. A transient
    /// failure keeps it staged so the next start can retry.
    /// </summary>
    public static bool ShouldDeleteAfter(EnrollAttemptOutcome outcome) =>
        outcome != EnrollAttemptOutcome.TransientFailure;
}

/// <summary>
/// Takes read, submit and delete as delegates so the consume-or-keep rule can run without a real
/// file or enrollment service.
/// </summary>
public static class PendingEnrollmentBootstrap
{
    /// <summary>
    /// Reads the staged code and submits it. The file is deleted unless the
    /// attempt failed transiently.
    /// </summary>
    public static async Task<PendingCodeResult> TryConsumeAsync(
        Func<string?> readCode,
        Func<string, Task<EnrollAttemptOutcome>> submit,
        Action deleteFile)
    {
        string? code = readCode();
        // An empty or whitespace code is not submitted and the file is left as it is.
        if (string.IsNullOrWhiteSpace(code))
            return PendingCodeResult.NoCode;

        var outcome = await submit(code);
        // Only a transient failure keeps the file; success and permanent failures both delete it,
        // so a rejected code is not retried on every start.
        if (PendingEnrollmentCode.ShouldDeleteAfter(outcome))
        {
            deleteFile();
            return PendingCodeResult.ConsumedAndDeleted;
        }
        return PendingCodeResult.KeptForRetry;
    }
}
