/*
 * Holds the outcome of applying an update: a success flag, a message, and the counts of copied and
 * skipped files.
 */
namespace PelvoTor.Guard.Services;

public sealed record UpdateApplyResult(bool Ok, string Message, int FilesCopied, int FilesSkipped)
{
    public static UpdateApplyResult Success(string m, int copied, int skipped) => new(true, m, copied, skipped);
    public static UpdateApplyResult Failure(string m, int copied = 0, int skipped = 0) => new(false, m, copied, skipped);
}
