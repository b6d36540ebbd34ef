using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace NorroRex.Services;

/// <summary>
/// Parses a TG "Food Security Card" (ration card) PDF down to the fields and family members that
/// get printed onto the card artwork. Works off the PDF's text layer (PdfPig): each field is the
/// rest of the line after its label, and the members are the numbered rows of the member table.
/// </summary>
public static class RationCardPdfParser
{
    /// <summary>
    /// Private, so callers can catch it only as Exception. Its Message is the text meant for the
    /// user.
    /// </summary>
    private sealed class RationCardParseException : Exception
    {
        public RationCardParseException(string message) : base(message)
        {
        }
    }

    private const string PageHeading = "Food Security Card";
    private const string MemberTableHeading = "Member Details";

    /// <summary>
    /// Parses a possibly password-protected PDF. Throws <c>RationCardParseException</c> with a
    /// user-facing message for an unreadable file, a document that isn't a ration card, or one
    /// with no members.
    /// </summary>
    public static RationCardData Parse(byte[] pdfBytes, string password)
    {
        string fullText;
        try
        {
            using var document = PdfDocument.Open(pdfBytes, new ParsingOptions { Password = password });
            var sb = new StringBuilder();
            foreach (var page in document.GetPages())
            {
                sb.AppendLine(ContentOrderTextExtractor.GetText(page));
            }
            fullText = sb.ToString();
        }
        catch (Exception)
        {
            throw new RationCardParseException("Couldn't read this PDF - it doesn't look like a TG Ration Card printout.");
        }

        if (!fullText.Contains(PageHeading, StringComparison.OrdinalIgnoreCase)
            || !Regex.IsMatch(fullText, @"Ration Card No\s*:", RegexOptions.IgnoreCase))
        {
            throw new RationCardParseException("This doesn't look like a TG Ration Card PDF (missing the \"Food Security Card\" heading or the ration card number).");
        }

        return new RationCardData
        {
            RationCardNo = Field(fullText, @"Ration Card No"),
            HeadOfFamily = Field(fullText, @"Head of the Family"),
            ShopNo = Field(fullText, @"(?:FP )?Shop No"),
            District = Field(fullText, @"District"),
            ConsumerNo = Field(fullText, @"Consumer No"),
            CardType = Field(fullText, @"Card Type"),
            GasConnection = Field(fullText, @"Gas Connection"),
            KeyRegSlNo = Field(fullText, @"Key ?Reg(?:ister)? Sl\.? ?No"),
            OfficeName = Field(fullText, @"Office Name"),
            ApplicationStatus = Field(fullText, @"Application Status"),
            FscRefNo = Field(fullText, @"FSC Ref(?:erence)? No"),
            Members = ParseMembers(fullText),
        };
    }

    /// <summary>
    /// The rest of the line after "label :", trimmed; an empty string when the label is absent.
    /// The label must start its line or follow whitespace, so "Ration Card No" isn't found inside
    /// another label.
    /// </summary>
    private static string Field(string text, string labelPattern)
    {
        var match = Regex.Match(text, @"(?:^|\s)" + labelPattern + @"\s*:[ \t]*([^\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return match.Success ? NormalizeWhitespace(match.Groups[1].Value) : string.Empty;
    }

    // Each member is one numbered line of the member table: "1 SAMPLE NAME". Rows are kept in the
    // order they appear. The extracted text ends its lines with Environment.NewLine, so a line may
    // end in "\r\n".
    private static IReadOnlyList<string> ParseMembers(string text)
    {
        int tableStart = text.IndexOf(MemberTableHeading, StringComparison.OrdinalIgnoreCase);
        if (tableStart < 0)
        {
            throw new RationCardParseException("Couldn't find the member details section in this PDF.");
        }

        var members = Regex.Matches(text.Substring(tableStart), @"^\s*\d+[.)]?\s+(\S[^\r\n]*)\r?$", RegexOptions.Multiline)
            .Select(match => NormalizeWhitespace(match.Groups[1].Value))
            .ToList();

        if (members.Count == 0)
        {
            throw new RationCardParseException("Couldn't find any family members listed in this PDF.");
        }

        return members;
    }

    private static string NormalizeWhitespace(string value)
    {
        return Regex.Replace(value.Trim(), @"\s+", " ");
    }
}
