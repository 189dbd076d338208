namespace LorreTor;

/// <summary>
/// What the API tells the companion about a contract job. OriginalPdf is set when the job failed
/// and its PDF can be saved from the failed contracts list; otherwise the message is a warning or
/// error for the tray menu.
/// </summary>
internal sealed record ContractPrintNotice(string Message, bool Warning, byte[]? OriginalPdf);
