/*
 * Builds PDFs in memory and runs them through RationCardPdfParser and ArogyaSreeCardPdfParser,
 * checking the fields, member lists and error messages. Most PDFs come from the PdfPig writer,
 * with one text line per entry. One helper writes the PDF bytes by hand so that each extracted
 * line ends in a carriage return. The header lines for the ration card are shared, and each test
 * adds or removes lines to reach the case it checks.
 */
using NorroRex.Services;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace NorroRex.Tests;

public class CardPdfTests
{
    /// <summary>A one-page PDF with one line of text per entry, top to bottom.</summary>
    private static byte[] Pdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A 595 by 842 point page, which is A4. Each line is drawn 16 points below the last,
        // starting at y 800, so the reading order is top to bottom.
        var page = builder.AddPage(595, 842);
        for (var i = 0; i < lines.Length; i++)
        {
            page.AddText(lines[i], 10, new PdfPoint(40, 800 - i * 16), font);
        }
        return builder.Build();
    }

    /// <summary>
    /// A one-page PDF, written by hand, whose text ends each line with a carriage return (code 13,
    /// mapped to U+000D), so the extracted text ends its lines in "\r\n" as it does on Windows.
    /// </summary>
    private static byte[] PdfWithWindowsLineEndings(params string[] lines)
    {
        // Each line is placed by its own Tm matrix at x 40, and \015 is the PDF octal escape for
        // byte 13 inside a string literal.
        var content = "BT /F1 10 Tf\n" + string.Concat(lines.Select((line, i) => $"1 0 0 1 40 {800 - i * 16} Tm ({line}\\015) Tj\n")) + "ET";
        // Objects are numbered by their array index plus one, so a reference such as 2 0 R points
        // to the Pages entry. The stream Length uses content.Length, which equals the byte count
        // because the text is ASCII.
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding << /BaseEncoding /WinAnsiEncoding /Differences [13 /uni000D] >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
        };
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each offset is taken before the object is written, because the xref must point to
            // where each object begins.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The table has one entry more than there are objects: entry 0 is the free list head with
        // generation 65535, and the rest are 10-digit offsets.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        // startxref gives the byte position where the xref table starts.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        // ASCII keeps one byte per character, so the StringBuilder positions above are true byte
        // offsets.
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Every field line has the form Label : Value, which the parser reads.
    /// </summary>
    private static readonly string[] RationCardHeader =
    {
        "Food Security Card",
        "FSC Ref No : FSC123456789",
        "Ration Card No : TAP012345678",
        "Card Type : AAY",
        "Application Status : Approved",
        "Office Name : CSO Hyderabad",
        "District : Hyderabad",
        "FP Shop No : 1402005",
        "Head of the Family : SAMPLE KUMARI",
        "Gas Connection : Yes",
        "Consumer No : 998877",
        "Key Reg Sl No : 42",
    };

    [Fact]
    public void RationCard_GivesEveryFieldAndMembersInOrder()
    {
        // The second member has a double space that must collapse to one, and the S.No Name header
        // line must not be read as a member.
        var pdf = Pdf(RationCardHeader.Concat(new[] { "Member Details", "S.No Name", "1 SAMPLE KUMARI", "2 SAMPLE  RAJU", "3 SAMPLE DEVI" }).ToArray());

        var data = RationCardPdfParser.Parse(pdf, string.Empty);

        Assert.Equal(
            ("TAP012345678", "SAMPLE KUMARI", "1402005", "Hyderabad", "998877", "AAY", "Yes", "42", "CSO Hyderabad", "Approved", "FSC123456789"),
            (data.RationCardNo, data.HeadOfFamily, data.ShopNo, data.District, data.ConsumerNo, data.CardType, data.GasConnection,
                data.KeyRegSlNo, data.OfficeName, data.ApplicationStatus, data.FscRefNo));
        Assert.Equal(new[] { "SAMPLE KUMARI", "SAMPLE RAJU", "SAMPLE DEVI" }, data.Members);
    }

    [Fact]
    public void RationCard_TextWithWindowsLineEndings_GivesMembersWithoutTheCr()
    {
        var pdf = PdfWithWindowsLineEndings(RationCardHeader.Concat(new[] { "Member Details", "1 SAMPLE KUMARI", "2 SAMPLE RAJU" }).ToArray());

        var data = RationCardPdfParser.Parse(pdf, string.Empty);

        // The carriage return must be stripped from each member name, and the fields must still be
        // read.
        Assert.Equal(new[] { "SAMPLE KUMARI", "SAMPLE RAJU" }, data.Members);
        Assert.Equal("TAP012345678", data.RationCardNo);
    }

    [Fact]
    public void RationCard_MissingField_IsEmptyNotNull()
    {
        // With the Gas line removed, the field must come back as an empty string, not null.
        var pdf = Pdf(RationCardHeader.Where(l => !l.StartsWith("Gas")).Concat(new[] { "Member Details", "1 SAMPLE KUMARI" }).ToArray());
        Assert.Equal(string.Empty, RationCardPdfParser.Parse(pdf, string.Empty).GasConnection);
    }

    [Fact]
    public void RationCard_OtherDocumentNoMembersOrUnreadable_GiveTheirMessages()
    {
        // Text with no ration card labels must be refused as the wrong kind of document.
        var other = Assert.ThrowsAny<Exception>(() => RationCardPdfParser.Parse(Pdf("Aadhaar", "Name : Someone"), string.Empty));
        Assert.Contains("doesn't look like a TG Ration Card PDF", other.Message);

        var noMembers = Assert.ThrowsAny<Exception>(() => RationCardPdfParser.Parse(Pdf(RationCardHeader.Append("Member Details").ToArray()), string.Empty));
        Assert.Equal("Couldn't find any family members listed in this PDF.", noMembers.Message);

        // Three bytes aren't a PDF at all, so this checks the read failure message.
        var unreadable = Assert.ThrowsAny<Exception>(() => RationCardPdfParser.Parse(new byte[] { 1, 2, 3 }, string.Empty));
        Assert.StartsWith("Couldn't read this PDF", unreadable.Message);
    }

    [Fact]
    public void ArogyaSree_GivesCardNumberAndMembersSortedWithUidMaskNormalised()
    {
        // The members are listed out of order and with masks of different lengths. The trailing
        // no-transactions line must not be taken as a member.
        var pdf = Pdf("Ration Card Transaction", "Ration Card No : 123456789012", "Sr. No. Name UID Number eKYC",
            "2 SAMPLE RAJU ******4321 N", "1 SAMPLE KUMARI **5678 Y", "There is no transactions");

        var data = ArogyaSreeCardPdfParser.Parse(pdf, string.Empty);

        Assert.Equal("123456789012", data.CardNumber);
        // Members are sorted by index, and every mask becomes four asterisks plus the last four
        // digits, so **5678 becomes ****5678.
        Assert.Equal(new[] { (1, "SAMPLE KUMARI", "****5678", "Y"), (2, "SAMPLE RAJU", "****4321", "N") },
            data.Members.Select(m => (m.Index, m.Name, m.MaskedUid, m.KycStatus)));
    }

    [Fact]
    public void ArogyaSree_WithoutPageHeading_GivesItsMessage()
    {
        // The card number and a member line are there, but the page heading is not, and that alone
        // causes the refusal.
        var error = Assert.ThrowsAny<Exception>(() => ArogyaSreeCardPdfParser.Parse(Pdf("Ration Card No : 1", "1 A **12 Y"), string.Empty));
        Assert.Contains("missing the \"Ration Card Transaction\" page heading", error.Message);
    }
}
