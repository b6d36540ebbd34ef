/*
 * Turns the bytes of a password-protected PDF into ArogyaSreeCardData. PdfPig opens the file and
 * joins the text of all pages line by line. The text is then checked for the transaction heading,
 * the card number is taken by regex, and the member table is cut out and matched row by row. Each
 * failure surfaces as the private ArogyaSreeCardParseException, whose message is meant for the
 * user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace NorroRex.Services;

/// <summary>
/// Parses "Ration Card Transaction" PDFs down to the card number and family members
/// that get printed onto the card artwork. Works off the PDF's text layer (PdfPig).
/// </summary>
public static class ArogyaSreeCardPdfParser
{
    private sealed class ArogyaSreeCardParseException : Exception
    {
        public ArogyaSreeCardParseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Parses a password-protected PDF. Throws <c>ArogyaSreeCardParseException</c> with a
    /// user-facing message on any failure (bad/missing password, wrong format, no members).
    /// </summary>
    public static ArogyaSreeCardData Parse(byte[] pdfBytes, string password)
    {
        string fullText;
        // Any PdfPig failure, including a wrong or missing password, becomes the same generic
        // message.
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
        catch (ArogyaSreeCardParseException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new ArogyaSreeCardParseException("Couldn't read this PDF - it doesn't look like an Arogya Sree Card printout.");
        }

        if (!fullText.Contains("Ration Card Transaction", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArogyaSreeCardParseException("This doesn't look like an Arogya Sree Card PDF (missing the \"Ration Card Transaction\" page heading).");
        }

        // For example, "Ration Card No : 123456" yields "123456". The colon and spaces are
        // optional, only digits are captured, and only the first occurrence counts.
        var cardNumberMatch = Regex.Match(fullText, @"Ration Card No\s*:?\s*(\d+)", RegexOptions.IgnoreCase);
        if (!cardNumberMatch.Success)
        {
            throw new ArogyaSreeCardParseException("Couldn't find \"Ration Card No\" in this PDF - it may not be an Arogya Sree Card printout.");
        }

        string cardNumber = cardNumberMatch.Groups[1].Value;
        var members = ParseMembers(fullText);

        return new ArogyaSreeCardData(cardNumber, members);
    }

    // Each member is one match in the member table text: index, name, masked UID and
    // KYC status (Y/N).
    private static IReadOnlyList<ArogyaSreeCardMember> ParseMembers(string text)
    {
        // The start is the first "UID Numbe" prefix, so "UID Number" matches too. If that is
        // absent, "Sr. No." is used instead.
        int tableStart = text.IndexOf("UID Numbe", StringComparison.OrdinalIgnoreCase);
        if (tableStart < 0)
        {
            tableStart = text.IndexOf("Sr. No.", StringComparison.OrdinalIgnoreCase);
        }

        if (tableStart < 0)
        {
            throw new ArogyaSreeCardParseException("Couldn't find the member list section in this PDF.");
        }

        // The end marker is searched from the table start onward. Without it, the table runs to
        // the end of the text.
        int tableEnd = text.IndexOf("There is no transactions", tableStart, StringComparison.OrdinalIgnoreCase);
        string tableText = tableEnd > tableStart ? text.Substring(tableStart, tableEnd - tableStart) : text.Substring(tableStart);

        // Singleline lets the lazy name group cross line breaks. It stops at the first run of two
        // or more stars plus digits followed by Y or N. For example, "1 NAME ONE ********1234 Y"
        // gives index 1, name "NAME ONE", UID "********1234" and KYC "Y".
        var pattern = new Regex(@"(\d+)\s+(.+?)\s+(\*{2,}\d+)\s+([YN])", RegexOptions.Singleline);
        var members = pattern.Matches(tableText)
            .Select(match =>
            {
                // This fails only for a digit run too large for int. Such rows are dropped before
                // the list is sorted by index.
                if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                {
                    return null;
                }

                string name = NormalizeWhitespace(match.Groups[2].Value);
                // Normalize the UID mask to exactly four stars followed by the digits.
                string maskedUid = "****" + Regex.Replace(match.Groups[3].Value, @"^\*+", string.Empty);
                string kycStatus = match.Groups[4].Value;
                return new ArogyaSreeCardMember(index, name, maskedUid, kycStatus);
            })
            .Where(member => member != null)
            .Cast<ArogyaSreeCardMember>()
            .OrderBy(member => member.Index)
            .ToList();

        // Text that has a table header but no matching rows is rejected here.
        if (members.Count == 0)
        {
            throw new ArogyaSreeCardParseException("Couldn't find any family members listed in this PDF.");
        }

        return members;
    }

    private static string NormalizeWhitespace(string value)
    {
        // Collapses line breaks from names split across lines, e.g. "NAME\n  ONE" becomes "NAME
        // ONE".
        return Regex.Replace(value.Trim(), @"\s+", " ");
    }
}
