/*
 * Checks that the contract PDF printer refuses input it cannot print by throwing
 * ContractPrintException, and checks its message and its CanSaveOriginal and Uncertain flags.
 * ProtectedPdf builds a small PDF in memory whose trailer points at an Encrypt dictionary, so that
 * a named and an unrecognised security handler both reach the printer. A second test asks for
 * 32,768 copies.
 */
using System.Text;
using LorreTor;

namespace BrareVanCompanion.Tests;

public class ContractPdfPrinterTests
{
    /// <summary>A one-page PDF whose trailer names the given security handler; no password opens it.</summary>
    private static byte[] ProtectedPdf(string handler)
    {
        var key = new string('7', 64);
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
            $"<< /Filter /{handler} /V 1 /R 2 /O <{key}> /U <{key}> /P -4 >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var index = 0; index < objects.Length; index++)
        {
            // The offset is taken before the object is appended, so each xref entry points at its
            // "n 0 obj" line. Character counts equal byte offsets only because the text is pure
            // ASCII.
            offsets.Add(pdf.Length);
            pdf.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Object 0 is the required free entry, which is why the count is one more than the number
        // of objects.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Every offset is padded to ten digits so that each xref entry has the same fixed width.
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        // /Encrypt 4 0 R names the fourth object, which is the dictionary carrying the handler.
        // Both ID strings reuse the first 32 characters of the key.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R /Encrypt 4 0 R /ID [<{key[..32]}> <{key[..32]}>] >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Theory]
    [InlineData("Standard")]
    [InlineData("Unknown")]
    public void ProtectedPdfIsRefusedBeforePrintingAndCanBeSaved(string handler)
    {
        var refused = Assert.Throws<ContractPrintException>(() =>
            ContractPdfPrinter.Send(ProtectedPdf(handler), "Office", 1, PrintSettings.DefaultFor("contract")));
        Assert.Equal("Companion couldn't open this protected PDF for printing.", refused.Message);
        // Compares both flags at once: the original can still be saved, and the failure is not
        // marked uncertain.
        Assert.Equal((true, false), (refused.CanSaveOriginal, refused.Uncertain));
    }

    [Fact]
    public void CopiesOutsideTheWindowsRangeAreRefused()
    {
        // 32,768 is one more than the largest value a signed 16-bit integer can hold.
        var refused = Assert.Throws<ContractPrintException>(() =>
            ContractPdfPrinter.Send(ApiServerTests.LabelPdf(1), "Office", 32_768, PrintSettings.DefaultFor("contract")));
        Assert.Equal("The requested number of copies is outside the Windows printing range.", refused.Message);
        Assert.Equal((true, false), (refused.CanSaveOriginal, refused.Uncertain));
    }
}
