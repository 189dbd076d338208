namespace LorreTor;

/// <summary>A contract that could not be printed, kept until its original PDF is saved or removed.</summary>
internal sealed record FailedContract(int Number, DateTime ReceivedAt, string Message, byte[] OriginalPdf);
